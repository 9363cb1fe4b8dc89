/*
 * Connects the application to a remote hub as a camera client and answers the hub's requests for
 * images and streams. Connect builds the hub client, registers cameras and forwards its connect
 * and disconnect notifications, and Close detaches and drops it. A motion event passes a
 * per-camera throttle and is rendered to JPEG. It is then zipped, with the auth token as password,
 * and stored in a static per-camera table, and the hub is told with an empty payload. The nested
 * callback object serves live snapshots from the cached decoder or a one-frame ffmpeg capture, and
 * hands back the stored zip on request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

using SelleZa.Bridge.Client;
using SelleZa.Bridge.Client.Authentication;
using SelleZa.Bridge.Domain;
using SelleZa.Bridge.Domain.Models;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using MediaStreamProcessor;
using Monitoring;
using Const = IpCameraViewer.Tools.Static.Const;

namespace CloudGate
{
    public class CloudConnector
    {
        #region Private fields

        /// <summary>
        /// Static, so the table is shared by every connector and read by the nested callback
        /// object; keyed by camera id, entries are created on demand and guarded by locking the
        /// dictionary itself.
        /// </summary>
        private static IDictionary<string, MotionDetectedArguments> _motionDetectedObjects
            = new Dictionary<string, MotionDetectedArguments>();
        /// <summary>
        /// Null until Connect succeeds, and again after Close or a failed Connect; the properties
        /// below then return null or false.
        /// </summary>
        private HubClient _hubClient = null;

        #endregion

        #region Public properties

        public IEnumerable<Camera> Cameras
        {
            get { return _hubClient?.CameraCollection; }
        }

        public string ApplicationId
        {
            get { return _hubClient?.ClientId; }
        }

        public bool IsConnected
        {
            get { return _hubClient != null && _hubClient.State == ClientState.Connected; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised with this connector as sender when the hub client reports a connection or
        /// disconnection; these are delegate fields, so callers attach with += on the field.
        /// </summary>
        public EventHandler Connected;
        public EventHandler Disconnected;

        #endregion

        #region Ctor

        public CloudConnector()
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns the client's state after the attempt, so the result is false both when an
        /// exception is thrown and when the attempt ends in any state other than Connected.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> Connect(
            string applicationId, string apiUrl, bool authRequired,
            string authPassword, string cloudToken, string assemblyVersion,
            IList<Camera> listCameras)
        {
            try
            {
                // Reconnection is disabled on the client, so recovering from a drop is left to the
                // caller through another Connect.
                _hubClient = new HubClient(applicationId,
                    new RemoteViewHelper() {AssemblyVersion = assemblyVersion})
                    {
                        HubUrl = apiUrl,
                        ReconnectEnabled = false
                    };

                // Without auth the client has no DefaultBotAuthentication, so zipped motion images
                // are later written without a password.
                if (authRequired)
                {
                    _hubClient.SetAuthenticationProvider(
                        new DefaultBotAuthentication(authPassword, cloudToken, applicationId));
                }

                // Cameras are registered before connecting, so the client holds the full list when
                // the connection opens.
                foreach (var cam in listCameras)
                {
                    _hubClient.AddCamera(cam);
                }

                // Handlers are attached before Connect, so a Connected notification raised during
                // the await is forwarded.
                _hubClient.Connected += Client_Connected;
                _hubClient.Disconnected += Client_Disconnected;

                await _hubClient?.Connect();
            }
            catch (Exception ex)
            {
                // A failed attempt leaves the connector in its not-connected state, so IsConnected
                // below returns false.
                _hubClient = null;
                Logger.Error(ex);
            }
            return IsConnected;
        }


        /// <summary>
        /// Translates the client's events into this connector's own, with this as sender and empty
        /// args; the hub's disconnect details are not passed on.
        /// </summary>
        private void Client_Connected(object sender, EventArgs e)
        {
            if (Connected != null)
            {
                Connected.Invoke(this, EventArgs.Empty);
            }
            Logger.DebugOut("Client_Connected");
        }

        private void Client_Disconnected(object sender, SelleZa.Bridge.Client.EventArguments.HubDisconnectedEventArgs e)
        {
            if (Disconnected != null)
            {
                Disconnected.Invoke(this, EventArgs.Empty);
            }
            Logger.DebugOut("Client_Disconnected");
        }

        /// <summary>
        /// Unsubscribes before disconnecting, so a deliberate close does not raise this connector's
        /// Disconnected; calling it again does nothing because the client reference is cleared.
        /// </summary>
        public void Close()
        {
            try
            {
                if (_hubClient != null)
                {
                    _hubClient.Connected -= Client_Connected;
                    _hubClient.Disconnected -= Client_Disconnected;
                    _hubClient.Disconnect();
                    _hubClient = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Before Connect or after Close the client is null; the resulting exception is logged and
        /// the camera is not added.
        /// </summary>
        public void AddCamera(Camera сamera)
        {
            try
            {
                _hubClient.AddCamera(сamera);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Failures, including a missing client, are logged rather than thrown, and the result of
        /// TryRemoveCamera is discarded.
        /// </summary>
        public void RemoveCamera(string id)
        {
            try
            {
                _hubClient.TryRemoveCamera(id);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Drops the event if the camera was notified within TIMEOUT_MOTION_DETECTED_NOTIFICATION
        /// milliseconds or there are no contours; otherwise renders the frame with contours,
        /// rotation and reflection into a JPEG of SIZE_BOT_IMAGE and passes it to the
        /// zip-and-notify overload.
        /// </summary>
        public void MotionDetected(string cameraId, BitmapSource bitmapSource, 
            IList<System.Drawing.Point[]> countours, float rotateAngle, bool isReflect)
        {
            var motionDetectedArguments = GetCameraMotionDetectedArguments(cameraId);
            // The throttle is checked first, so frames inside the window are dropped whatever
            // their contours. For example, with a 5000 ms timeout, an event 3 s after the last
            // notification returns here, while one 6 s after goes on.
            if ((DateTime.Now - motionDetectedArguments.LastTimeUserNotified).TotalMilliseconds <=
                Const.TIMEOUT_MOTION_DETECTED_NOTIFICATION)
            {
                return;
            }

            if (countours == null || countours.Count == 0)
            {
                return;
            }

            // The timestamp is taken before rendering, so a failed or null JPEG still starts a new
            // throttle window for this camera.
            motionDetectedArguments.LastTimeUserNotified = DateTime.Now;

            try
            {
                var imageBytes = MediaUtils.CreateEventJpegBytes(bitmapSource, countours, rotateAngle, isReflect,
                    Const.SIZE_BOT_IMAGE);
                if (imageBytes != null)
                {
                    MotionDetected(cameraId, imageBytes);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Packs the JPEG into a single-entry zip named after the camera id and stores it in the
        /// camera's table entry. It then notifies the hub with an empty payload; the bytes
        /// themselves are served by GetSnapshotByMotionDetected.
        /// </summary>
        private void MotionDetected(string cameraId, byte[] imageBytes)
        {
            try
            {
                if (_hubClient == null)
                {
                    return;
                }

                // The zip password is the authentication token when the bot authentication
                // provider is set and returns a non-empty token; otherwise the archive is
                // unencrypted.
                var auth = _hubClient.AuthenticationProvider as DefaultBotAuthentication;
                string password = null;
                if (auth != null)
                {
                    password = auth.GetToken();
                }
                using (var stream = new MemoryStream())
                {
                    using (var zipStream = new ZipOutputStream(stream))
                    {
                        zipStream.SetLevel(5);
                        if (!string.IsNullOrEmpty(password))
                        {
                            zipStream.Password = password;
                        }

                        var imageEntry = new ZipEntry(string.Format("{0}.jpeg", cameraId));
                        imageEntry.DateTime = DateTime.Now;
                        zipStream.PutNextEntry(imageEntry);

                        using (var imageStream = new MemoryStream(imageBytes))
                            StreamUtils.Copy(imageStream, zipStream, new byte[4096]);

                        zipStream.CloseEntry();
                        zipStream.IsStreamOwner = false; // False stops the Close also Closing the underlying stream.
                        // Closing writes the zip's central directory into the memory stream, so
                        // ToArray below must come after this call.
                        zipStream.Close();
                        stream.Position = 0;

                        // Overwrites any earlier zip for this camera, so only the latest motion
                        // image is kept.
                        GetCameraMotionDetectedArguments(cameraId).BytesZippedImageWidthMotion = stream.ToArray();
                    }
                }   

                _hubClient.SendImage(cameraId, "");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

        }

        /// <summary>
        /// Creates the entry on first use with LastTimeUserNotified at MinValue, so a camera's
        /// first motion event is never throttled. Synchronized on the dictionary.
        /// </summary>
        public static MotionDetectedArguments GetCameraMotionDetectedArguments(string cameraId)
        {
            MotionDetectedArguments motionDetectedArguments;
            lock (_motionDetectedObjects)
            {
                if (_motionDetectedObjects.ContainsKey(cameraId))
                {
                    motionDetectedArguments = _motionDetectedObjects[cameraId];
                }
                else
                {
                    motionDetectedArguments = new MotionDetectedArguments()
                    {
                        BytesZippedImageWidthMotion = null,
                        LastTimeUserNotified = DateTime.MinValue
                    };
                    _motionDetectedObjects.Add(cameraId, motionDetectedArguments);
                }
            }
            return motionDetectedArguments;
        }


        #endregion


        #region Nested type
        
        /// <summary>
        /// Callback object handed to the hub client, through which the hub pulls snapshots, stored
        /// motion zips and stream descriptions by camera id string.
        /// </summary>
        private class RemoteViewHelper : ICallbackRegistry
        {
            public string AssemblyVersion { get; set; }


            public RemoteViewHelper()
            {
            }

            /// <summary>
            /// Runs GetImage on a BackgroundWorker and polls every 150 ms until the worker is done
            /// or TIMEOUT_FFMPEG_GET_FRAME ms have been waited. On timeout it returns null while
            /// the worker keeps running.
            /// </summary>
            public byte[] GetSnapshot(string cameraId)
            {
                byte[] resultData = null;

                try
                {
                    BackgroundWorker bw = new BackgroundWorker();

                    bw.DoWork += (object obj, DoWorkEventArgs args) =>
                    {
                        args.Result = GetImage(cameraId);
                        return;
                    };

                    bw.RunWorkerCompleted += (object obj, RunWorkerCompletedEventArgs args) =>
                    {
                        resultData = (args.Result as byte[]);
                        // Clearing bw makes the polling loop's null check read as not busy, which
                        // ends the wait.
                        bw = null;
                        return;
                    };

                    bw.RunWorkerAsync();

                    int maxWaitMs = Const.TIMEOUT_FFMPEG_GET_FRAME;
                    int stepWaitMs = 150;

                    int currentWaitMs = 0;
                    // With, say, a 3000 ms limit, the loop sleeps at most 20 times for 150 ms
                    // each; the wait is counted in steps, not measured.
                    while (currentWaitMs < maxWaitMs)
                    {
                        Thread.Sleep(stepWaitMs);
                        if (!(bw?.IsBusy ?? false))
                        {
                            break;
                        }
                        currentWaitMs += stepWaitMs;
                    }
                }
                catch (Exception exp)
                {
                    Logger.Error(exp);
                }
                return resultData;
            }

            /// <summary>
            /// The token argument is ignored. Returns the last stored zip for the camera, or null
            /// if none has been made, and creates an empty table entry when the id is new.
            /// </summary>
            public byte[] GetSnapshotByMotionDetected(string cameraId, string token = "")
            {
                return GetCameraMotionDetectedArguments(cameraId).BytesZippedImageWidthMotion;
            }

            /// <summary>
            /// Prefers the frame already decoded for the live view and launches ffmpeg only when no
            /// cached decoder exists or its conversion fails; the result is resized to
            /// SIZE_BOT_IMAGE. Any exception, including a non-numeric id, yields null.
            /// </summary>
            public byte[] GetImage(string cameraId)
            {
                try
                {
                    var cameraProperties = GetCameraProperties(cameraId);
                    if (cameraProperties == null)
                    {
                        return null;
                    }

                    ImageSource imageSource = GetImageFromStream(cameraProperties);
                    if (imageSource == null)
                    {
                        imageSource = GetImageFromCamera(cameraProperties);
                    }

                    if (imageSource != null)
                    {
                        return MediaUtils.ResizeImage((BitmapSource)imageSource, Const.SIZE_BOT_IMAGE);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                return null;
            }

            /// <summary>
            /// Camera ids arrive as strings; a non-numeric one throws here, which GetImage catches
            /// but GetLiveStream lets propagate.
            /// </summary>
            private CameraProperties GetCameraProperties(string cameraId)
            {
                long id = 0;
                if (!long.TryParse(cameraId, out id))
                {
                    throw new Exception("Invalid camera ID: " + cameraId);
                }
                return CameraProperties.GetInstance(id, true);
            }

            #region Private methods

            public static ImageSource GetImageFromStream(CameraProperties cameraProperties)
            {
                try
                {
                    var decoder = MediaStreamDecoder.GetCachedDecoder(cameraProperties.Id, cameraProperties.Path);
                    if (decoder != null)
                    {
                        // Rotated cameras go through a bitmap rotation and a byte round trip,
                        // while unrotated frames are converted directly.
                        if (cameraProperties.RotateAngle != 0)
                        {
                            return MediaUtils
                                .BytesToImageSource_MemoryStream(MediaUtils
                                                                .RotateBitmap(
                                                                    MediaUtils.ConvertToBitmap(decoder.CurrentFrame),
                                                                    (int)cameraProperties.RotateAngle,
                                                                    cameraProperties.IsReflect)
                                                            );
                        }
                        return MediaUtils.BitmapToBitmapSource(MediaUtils.ConvertToBitmap(decoder.CurrentFrame));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                return null;
            }

            /// <summary>
            /// Captures one frame with an external ffmpeg process into a temp file and loads it as
            /// a BitmapImage. If that file already exists, the capture is skipped and the existing
            /// file is loaded.
            /// </summary>
            public static ImageSource GetImageFromCamera(CameraProperties cameraProperties)
            {
                string ffmpegOutput = string.Empty;
                Process proc = null;

                try
                {
                    string imageFilePath =
                        MediaUtils.GetTempMediaFilePath_noExtension(cameraProperties.Id, "Shots", DateTime.Now) +
                        Const.IMAGE_TEMP_FILE_EXTENSION;
                    FileInfo fInfo = new FileInfo(imageFilePath);
                    if (!fInfo.Exists)
                    {
                        string path = null;
                        // ONVIF cameras use their auxiliary authenticated URL, and every other
                        // mode uses the stream path with credentials.
                        switch (cameraProperties.StreamMode)
                        {
                                case Const.StreamMode.ONVIF:
                                    path = cameraProperties.AuxValue_Auth;
                                break;
                            default:
                                path = cameraProperties.PathWithAuth;
                                break;
                        }

                        // RTSP flags are used only for TCP transport in RTSP or ONVIF mode;
                        // otherwise a URL starting with http gets the HTTP timeout option instead.
                        bool isRTSP = cameraProperties.TransportProtocol == Const.TransportProtocol.TCP
                            && (cameraProperties.StreamMode == Const.StreamMode.RTSP
                                || cameraProperties.StreamMode == Const.StreamMode.ONVIF);

                        bool isHTTP = !isRTSP && path.ToLower().StartsWith("http");

                        string filters;
                        // Each transpose=1 turns the frame 90 degrees clockwise, so 180 and 270
                        // chain two and three of them, and the mirror is applied after rotation.
                        // For example, 90 with reflect gives "transpose=1, hflip"; angles other
                        // than these four apply no rotation.
                        switch ((int)cameraProperties.RotateAngle)
                        {
                            case 0:
                                filters = cameraProperties.IsReflect ? "hflip" : null;
                                break;
                            case 90:
                                filters = "transpose=1";
                                filters += cameraProperties.IsReflect ? ", hflip" : "";
                                break;
                            case 180:
                                filters = "transpose=1,transpose=1";
                                filters += cameraProperties.IsReflect ? ", hflip" : "";
                                break;
                            case 270:
                                filters = "transpose=1,transpose=1,transpose=1";
                                filters += cameraProperties.IsReflect ? ", hflip" : "";
                                break;
                            default:
                                filters = null;
                                break;
                        }

                        if (cameraProperties.IsFisheye)
                        {
                            string fisheyeFilter = "v360=input=sg:ih_fov=180:iv_fov=180:pitch=0:" +
                                                   "out_frot='030210':out_forder='urfdlb'";
                            // The fisheye remap is placed first, so rotation and mirroring act on
                            // the flattened image.
                            filters = filters == null ? fisheyeFilter : fisheyeFilter + "," + filters;
                        }

                        // For RTSP with no filters, this yields the TCP flag and timeout, an empty
                        // HTTP slot, -i with the quoted path, one frame at JPEG quality 2, and -y
                        // to overwrite the output. ffmpeg's -timeout is in microseconds, hence the
                        // millisecond constant times 1000.
                        string commandFormat = " {0} {1} -i \"{2}\" -vframes 1 -q:v 2 {3} -y \"{4}\"";
                        string command = string.Format(commandFormat,
                            isRTSP ? "-rtsp_flags prefer_tcp -timeout " +
                                     (Const.TIMEOUT_FFMPEG_GET_FRAME * 1000).ToString()
                                : string.Empty,
                            isHTTP
                                ? "-timeout " + (Const.TIMEOUT_FFMPEG_GET_FRAME * 1000).ToString()
                                : string.Empty,
                            path,
                            filters == null ? string.Empty : "-vf \"" + filters + "\"",
                            imageFilePath);

                        ProcessStartInfo procStartInfo =
                            new ProcessStartInfo(Constants.FFMPEG_CONNECTOR_PATH, command)
                            {
                                CreateNoWindow = true,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                WindowStyle = ProcessWindowStyle.Hidden
                            };

                        proc = Process.Start(procStartInfo);
                        // Setting the priority throws if the process has already exited; that case
                        // is logged and the capture continues.
                        try
                        {
                            proc.PriorityClass = ProcessPriorityClass.Normal;
                        }
                        catch (Exception exp)
                        {
                            Logger.Error(exp);
                        }

                        // Read captured by ffmpeg std output (error).
                        ffmpegOutput = proc.StandardOutput.ReadToEnd();

                        // Output is read to the end before waiting, so a full pipe cannot stall
                        // ffmpeg while this thread waits for it to exit.
                        proc.WaitForExit();
                        proc.Close();
                    }

                    // The image is loaded from the file path whether or not this call produced it.
                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.UriSource = new Uri(imageFilePath, UriKind.Absolute);
                    bitmapImage.EndInit();
                    return bitmapImage;
                }
                catch (Exception exp)
                {
                    // Logs the stack trace with whatever ffmpeg printed, which is empty when the
                    // failure came before ffmpeg ran.
                    Logger.Error(exp.StackTrace + "\r\nFFmpeg output: " + ffmpegOutput);
                    return null;
                }
                finally
                {
                    if (proc != null)
                    {
                        proc.Close();
                    }
                }
            }

            #endregion

            /// <summary>
            /// Describes the camera's remote input and each named output as a key and value pair;
            /// an invalid id throws to the caller.
            /// </summary>
            public LiveStream GetLiveStream(string cameraId)
            {
                var cameraProperties = GetCameraProperties(cameraId);
                if (cameraProperties == null)
                {
                    return null;
                }

                var liveStream = new LiveStream()
                {
                    Name = cameraProperties.Name,
                    CameraId = cameraId,
                    Input = cameraProperties.RemoteInput
                };
                foreach (var item in cameraProperties.RemoteOutputs)
                {
                    var liveStreamItem = new LiveStreamLink()
                    {
                        Key = item.Key, Value = item.Value
                    };
                    liveStream.Outputs.Add(liveStreamItem);
                }
                return liveStream;
            }
        }

        #endregion
    }
}
