using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using FFmpeg.AutoGen;
using CameraProperties = IpCameraViewer.Tools.CameraProperties;
using Constants = MediaStreamProcessor.Constants;
using ApplicationProperties = IpCameraViewer.Tools.ApplicationProperties;
using MediaUtils = IpCameraViewer.Tools.MediaUtils;
using GeneralEventArgs = IpCameraViewer.Tools.GeneralEventArgs;
using MotionDetectedEventArgs = IpCameraViewer.Tools.MotionDetectedEventArgs;
using ContourInfo = IpCameraViewer.Tools.ContourInfo;
using MotionContoursEventArgs = IpCameraViewer.Tools.MotionContoursEventArgs;
using ImageReadyEventArgs = IpCameraViewer.Tools.ImageReadyEventArgs;
using AudioProcessor;
using FFmpegProcessor;
using MediaStreamProcessor;
using MJPEGProcessor;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using PipedFramesHandler = MediaStreamProcessor.PipedFramesHandler;
using PipedSoundPlayer = AudioProcessor.PipedSoundPlayer;
using RtspDecoder = FFmpegProcessor.RtspDecoder;
using FFprobeChecker = FFmpegProcessor.FFprobeChecker;
using StreamInfo = FFmpegProcessor.StreamInfo;

namespace IpCameraViewer
{
    public partial class MediaEngine : IDisposable
    {
        private CameraProperties _cameraProperties;
        private MediaStreamDecoder _mediaStreamDecoder;
        private DispatcherTimer _tryoutDispatcher;
        private BackgroundWorker _bgWorkerMediaStream;
        private bool _restartMediaStreamPending;
        private BackgroundWorker _backworkerOldRecordsCleaner;
        private bool _isStopping;
        bool _isMediaFlowing;
        private IList<System.Windows.Shapes.Polygon> _motionAreasListCached;
        private Region[] _regionsMotionDetectionCahced;
        private Graphics _graphicContext;
        private string _remoteInputBackup;
        private IList<KeyValuePair<string, string>> _remoteOutputsBackup;
        private DateTime? _dateTimeMotionDetected;
        private UMat _umatAverageFrame;
        private bool _isRemoteReceiverAvailable;
        private MediaStreamProcessor.Utils.FrameReceivedEventArgs _pendingUiFrame;
        private int _uiFrameScheduled;
        private int _motionCheckInFlight;
        private DateTime _dateTimeFirstFrameShown = DateTime.MaxValue;
        private DateTime _lastTimeMotionCheck = DateTime.MinValue;
        private bool _isSoundMute = true;
        private DateTime _lastTimeFrameShown = DateTime.MinValue;
        private readonly object _locker = new object();
        private bool _disposed = false;
        private readonly SemaphoreSlim _semaphoreMotionDetection = new SemaphoreSlim(1, 1);

        private static ConcurrentDictionary<string, bool> _listCopyOrEncodingInProgress = new ConcurrentDictionary<string, bool>();
        public static IDictionary<long, bool> dictionaryIsRemoteReceiverAvailable = new ConcurrentDictionary<long, bool>();
        public static IDictionary<long, bool> dictionaryIsRemoteViewLinkAvailable = new ConcurrentDictionary<long, bool>();
        private static readonly SemaphoreSlim _oldRecordsCleanerGate = new SemaphoreSlim(1, 1);

        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<MotionContoursEventArgs> ContoursAppeared;
        public event EventHandler VideoBroken;
        public event EventHandler VideoStarted;
        public event EventHandler ConnectionInProgress;
        public event EventHandler ImageSourceChanged;
        public event EventHandler<GeneralEventArgs> RecordPathUnaccessable;
        public event EventHandler<MotionDetectedEventArgs> MotionDetected;
        public event EventHandler RecordShouldBeStopped;
        public event EventHandler FirstFrameShown;
        public event EventHandler<ImageReadyEventArgs> ImageReady;
        public event EventHandler RecordingStopped;

        /// <summary>
        /// Initializes a new MediaEngine instance for camera media processing
        /// </summary>
        /// <param name="cameraProperties">Camera configuration including stream URL, timeout, and display settings</param>
        /// <remarks>
        /// This constructor:
        /// - Stores the camera properties for stream processing configuration
        /// - Subscribes to internal events (ImageReady, FirstFrameShown) for media state management
        /// - Does not establish the actual media connection - call InitMediaStream() afterwards
        /// </remarks>
        public MediaEngine(CameraProperties cameraProperties)
        {
            _cameraProperties = cameraProperties;

            ImageReady += MediaEngine_ImageReady;
            FirstFrameShown += MediaEngine_FirstFrameShown;
        }

        #region Constructor & Init

        /// <summary>
        /// Initializes the media stream connection with cloud and remote access capabilities
        /// </summary>
        /// <param name="soundMute">Whether to start with audio muted</param>
        /// <param name="qualityMode">Video quality setting for rendering priority</param>
        /// <returns>Task that completes when stream initialization is finished</returns>
        /// <remarks>
        /// This method:
        /// 1. Checks internet connectivity and cloud receiver availability
        /// 2. Validates remote access settings and receiver URL
        /// 3. Creates appropriate decoder (MJPEG, RTSP, or Webcam) based on stream mode
        /// 4. Configures audio settings and quality parameters
        /// 5. Sets up frame handlers and error event subscriptions
        /// </remarks>
        public async Task InitMediaStream(bool soundMute, IpCameraViewer.Tools.Static.Const.QualityMode qualityMode)
        {
            // The cloud URL stays empty unless a cloud type is set, a URL is configured, there is
            // an internet connection and the receiver answers. Decoders get an empty string, not
            // null, when cloud streaming is off.
            string cloudUrl =
                _cameraProperties.CloudType != IpCameraViewer.Tools.Static.Const.CloudType.NONE &&
                !string.IsNullOrEmpty(_cameraProperties.StreamToUrl) &&
                MediaUtils.IsConnectedToInternet() &&
                await MediaUtils.IsMediaReceiverAvailableAsync(_cameraProperties.StreamToUrl)
                    ? _cameraProperties.StreamToUrl
                    : string.Empty;

            // Remote streaming needs all five conditions; if any one fails, RemoteReceiverUrl is
            // empty.
            RemoteReceiverUrl =
                ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed == true &&
                !string.IsNullOrEmpty(_cameraProperties.RemoteInput) &&
                IpCameraViewer.Tools.Static.Const.IS_BOT_ENABLED &&
                MediaUtils.IsConnectedToInternet() &&
                await MediaUtils.IsMediaReceiverAvailableAsync(_cameraProperties.RemoteInput)
                    ? _cameraProperties.RemoteInput
                    : string.Empty;

            // This availability check runs whether or not remote access is allowed. It only
            // decides later whether remote view is blocked.
            if (!string.IsNullOrEmpty(_cameraProperties.RemoteInput))
            {
                var urlToCheck = _cameraProperties.RemoteInput;
                _isRemoteReceiverAvailable = await MediaUtils.IsMediaReceiverAvailableAsync(urlToCheck);
            }

            var isRemoteAvailable = !string.IsNullOrEmpty(RemoteReceiverUrl);
            // The static table is shared by all engines and keyed by camera Id. Calling this again
            // for the same camera overwrites the previous entry.
            if (dictionaryIsRemoteReceiverAvailable.ContainsKey(_cameraProperties.Id))
            {
                dictionaryIsRemoteReceiverAvailable[_cameraProperties.Id] = isRemoteAvailable;
            }
            else
            {
                dictionaryIsRemoteReceiverAvailable.Add(_cameraProperties.Id, isRemoteAvailable);
            }

            if (_cameraProperties.StreamMode == IpCameraViewer.Tools.Static.Const.StreamMode.MJPEG)
            {
                _mediaStreamDecoder = MjpegDecoder.GetInstance(
                    _cameraProperties.Id,
                    _cameraProperties.PathWithAuth,
                    !ParentWindow.IsFreeVersion,
                    _cameraProperties.AuthLogin,
                    _cameraProperties.AuthPassword,
                    _cameraProperties.AuthorizationScheme == IpCameraViewer.Tools.Static.Const.AuthorizationScheme.HtFulsec,
                    cloudUrl,
                    _cameraProperties.IsFisheye,
                    RemoteReceiverUrl,
                    ApplicationProperties.AdvancedSettings.ForcedRestartIntervalMinutes);

                //mjpeg sound is always disabled
                IsSoundMute = true;
            }
            else if (_cameraProperties.StreamMode == IpCameraViewer.Tools.Static.Const.StreamMode.RTSP)
            {
                _mediaStreamDecoder = RtspDecoder.GetInstance(
                    _cameraProperties.Id,
                    _cameraProperties.PathWithAuth,
                    !ParentWindow.IsFreeVersion,
                    _cameraProperties.ProfileName,
                    _cameraProperties.AuthLogin,
                    _cameraProperties.AuthPassword,
                    _cameraProperties.TransportProtocol == IpCameraViewer.Tools.Static.Const.TransportProtocol.UDP,
                    _cameraProperties.AudioTracksCounter > 0 && MediaUtils.IsAudioDeviceAvailable,
                    cloudUrl,
                    ParentWindow.DynamicAdvancedSettings.IsVideoConversionEnabled,
                    _cameraProperties.IsFisheye,
                    RemoteReceiverUrl,
                    ApplicationProperties.AdvancedSettings.ForcedRestartIntervalMinutes);

                // Muted when the camera has no audio tracks, there is no output device, or the
                // caller asked for mute.
                IsSoundMute = _cameraProperties.AudioTracksCounter == 0 ||
                              !MediaUtils.IsAudioDeviceAvailable ||
                              soundMute;
            }
            else if (_cameraProperties.StreamMode == IpCameraViewer.Tools.Static.Const.StreamMode.ONVIF)
            {
                // ONVIF mode uses the RTSP decoder, but with AuxValue_Auth (the stream address the
                // device gave) as its source instead of PathWithAuth.
                _mediaStreamDecoder = RtspDecoder.GetInstance(
                    _cameraProperties.Id,
                    _cameraProperties.AuxValue_Auth,
                    !ParentWindow.IsFreeVersion,
                    _cameraProperties.ProfileName,
                    _cameraProperties.AuthLogin,
                    _cameraProperties.AuthPassword,
                    _cameraProperties.TransportProtocol == IpCameraViewer.Tools.Static.Const.TransportProtocol.UDP,
                    _cameraProperties.AudioTracksCounter > 0 && MediaUtils.IsAudioDeviceAvailable,
                    cloudUrl,
                    ParentWindow.DynamicAdvancedSettings.IsVideoConversionEnabled,
                    _cameraProperties.IsFisheye,
                    RemoteReceiverUrl,
                    ApplicationProperties.AdvancedSettings.ForcedRestartIntervalMinutes);

                IsSoundMute = _cameraProperties.AudioTracksCounter == 0 ||
                              !MediaUtils.IsAudioDeviceAvailable ||
                              soundMute;
            }
            else if (_cameraProperties.StreamMode == IpCameraViewer.Tools.Static.Const.StreamMode.WEBCAM)
            {
                _mediaStreamDecoder = WebcamDecoder.GetInstance(
                    _cameraProperties.Id,
                    _cameraProperties.Path,
                    !string.IsNullOrEmpty(_cameraProperties.SoundSource) && MediaUtils.IsAudioDeviceAvailable,
                    cloudUrl,
                    ParentWindow.DynamicAdvancedSettings.IsVideoConversionEnabled,
                    _cameraProperties.IsFisheye,
                    RemoteReceiverUrl,
                    _cameraProperties.SoundSource,
                    ApplicationProperties.AdvancedSettings.ForcedRestartIntervalMinutes);

                IsSoundMute = string.IsNullOrEmpty(_cameraProperties.SoundSource) ||
                              !MediaUtils.IsAudioDeviceAvailable ||
                              soundMute;
            }

            // Quality is applied before any handler is attached or the stream is started, because
            // the decoder starts with these values.
            _mediaStreamDecoder.SetQualityParams(
                _cameraProperties.RecordingFrameRate,
                _cameraProperties.RecordingBitRate,
                _cameraProperties.ViewingQualityLevel);

            // Handlers are attached after the decoder exists. Dispose removes these same three
            // handlers.
            _mediaStreamDecoder.FrameReady += MediaStreamDecoder_FrameReady;
            _mediaStreamDecoder.ChangeTransportRequested += MediaDecoder_ChangeTransportRequested;
            _mediaStreamDecoder.Error += MediaStreamDecoder_Error;

            QualityMode = qualityMode;
        }

        /// <summary>
        /// Associates event handlers with a video recorder for cleanup after recording
        /// </summary>
        /// <param name="videoRecorder">The video recorder to receive cleanup event handlers</param>
        /// <remarks>
        /// Key actions:
        /// - Subscribes to VideoClosed event
        /// - Routes the event to main window's Recorder_VideoClosed handler
        /// - Uses main window dispatcher to ensure thread-safe UI access
        /// </remarks>
        private void AddEventHandlersToPipeRecorder(VideoRecorder videoRecorder)
        {
            try
            {
                if (Application.Current == null)
                {
                    return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (videoRecorder != null && ParentWindow != null)
                    {
                        videoRecorder.VideoClosed += ParentWindow.Recorder_VideoClosed;
                    }
                }, DispatcherPriority.Normal);
            }
            catch (Exception ex) { Monitoring.Logger.Error(ex); }
        }

        /// <summary>
        /// Handles incoming media frames and prepares them for display rendering
        /// </summary>
        /// <param name="sender">The media decoder that generated the frame</param>
        /// <param name="e">Frame data including video frame and frame buffer</param>
        /// <remarks>
        /// This method:
        /// - Validates the frame and checks if shutdown is in progress
        /// - Queues frame data for main UI thread rendering
        /// - Uses a snapshot-based approach to prevent concurrent access issues
        /// - Passes video frame and buffer to UI thread for immediate display
        /// </remarks>
        private async void MediaStreamDecoder_FrameReady(object sender, MediaStreamProcessor.Utils.FrameReceivedEventArgs e)
        {
            var decoder = (MediaStreamDecoder)sender;

            if (Application.Current == null || !decoder.IsStreamActive) return;

            try
            {
                if (!_isStopping)
                {
                    if (e.AVFrame.width != 0 && e.AVFrame.height != 0)
                    {
                        // Latest frame wins: this overwrites any frame not yet shown. The decoder
                        // thread never blocks on the UI.
                        _pendingUiFrame = e;

                        // Only the thread that moves the flag from 0 to 1 queues a drain pass.
                        // Later frames just replace the slot until DispatchPendingUiFrame resets
                        // the flag.
                        if (Interlocked.CompareExchange(ref _uiFrameScheduled, 1, 0) == 0)
                        {
                            await Application.Current.Dispatcher.BeginInvoke(
                                new Action(DispatchPendingUiFrame),
                                MediaShownPriority);
                        }
                    }
                    else
                    {
                        await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            StreamError($"e.AVFrame.width = {e.AVFrame.width}; e.AVFrame.height = {e.AVFrame.height}");

                            if (ImageSourceChanged != null)
                            {
                                ImageSourceChanged(null, EventArgs.Empty);
                            }
                        }), DispatcherPriority.Normal);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore UI dispatch errors during shutdown
            }
        }

        /// <summary>
        /// Runs on the UI thread and drains the single pending-frame slot, so only the newest frame
        /// is shown and frames that arrived while the UI was busy are dropped rather than queued.
        /// </summary>
        private void DispatchPendingUiFrame()
        {
            try
            {
                while (true)
                {
                    var pendingFrame = Interlocked.Exchange(ref _pendingUiFrame, null);
                    if (pendingFrame == null)
                    {
                        break;
                    }

                    if (_isStopping)
                    {
                        continue;
                    }

                    ShowImage(pendingFrame.AVFrame, pendingFrame.FrameBuffer);

                    if (ImageSourceChanged != null)
                    {
                        ImageSourceChanged(null, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
            finally
            {
                // The scheduled flag is cleared before the slot is checked again. A frame stored
                // between the last Exchange and this reset would otherwise never be shown, because
                // FrameReady saw the flag still set and did not schedule a pass.
                Interlocked.Exchange(ref _uiFrameScheduled, 0);

                // Only one caller can win the CompareExchange, so at most one drain pass is ever
                // queued on the dispatcher.
                if (Volatile.Read(ref _pendingUiFrame) != null &&
                    Interlocked.CompareExchange(ref _uiFrameScheduled, 1, 0) == 0)
                {
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(DispatchPendingUiFrame),
                        MediaShownPriority);
                }
            }
        }
        #endregion
        #region Public Properties for Audio and Stream Control
        /// <summary>
        /// Gets or sets the mute status for audio playback
        /// </summary>
        /// <value>True to mute audio, false to unmute</value>
        /// <remarks>
        /// Setting this property directly controls audio output for RTSP streams with audio support.
        /// MJPEG streams always have audio disabled.
        /// </remarks>
        public bool IsSoundMute
        {
            get => _isSoundMute;
            set
            {
                // The pipe volume and mute are set only for RTSP decoders that have a sound pipe.
                // Otherwise only the stored flag changes, and it is read when a PipedSoundPlayer
                // is created.
                if (_mediaStreamDecoder is RtspDecoder && _mediaStreamDecoder.PipedSound != null)
                    _mediaStreamDecoder.PipedSound.IsMute = value;

                _isSoundMute = value;
            }
        }
        #endregion

        #region Stream Processing & Threading

        /// <summary>
        /// Starts the media stream
        /// </summary>
        /// <remarks>
        /// Uses background worker threading to prevent UI blocking. If the worker is busy,
        /// it is cancelled and a restart is scheduled for when it completes.
        /// </remarks>
        public void StartMediaStream()
        {
            // Throws ObjectDisposedException after Dispose has started, because restarts must not
            // create new workers.
            CheckDisposed();

            // A missing decoder or an empty URL goes through the error path. That path starts the
            // retry timer, so startup is retried rather than abandoned.
            if (_mediaStreamDecoder == null || string.IsNullOrEmpty(_mediaStreamDecoder.MediaUrl))
            {
                StreamError("_mediaStreamDecoder.IsStreamActive: " + (_mediaStreamDecoder != null && _mediaStreamDecoder.IsStreamActive).ToString());
            }
            else
            {
                if (ParentWindow == null)
                {
                    return;
                }

                try
                {
                    if (_bgWorkerMediaStream == null)
                    {
                        _bgWorkerMediaStream = new BackgroundWorker();
                        _bgWorkerMediaStream.WorkerSupportsCancellation = true;
                        _bgWorkerMediaStream.DoWork += bgWorker_DoMediaStreamWork;
                        _bgWorkerMediaStream.RunWorkerCompleted += _bgWorkerMediaStream_RunWorkerCompleted;
                    }

                    // Only one startup worker runs at a time. If one is busy it is cancelled and
                    // the restart is flagged, and the completion handler starts a fresh run.
                    if (!_bgWorkerMediaStream.IsBusy)
                    {
                        _restartMediaStreamPending = false;
                        _bgWorkerMediaStream.RunWorkerAsync();
                    }
                    else
                    {
                        _bgWorkerMediaStream.CancelAsync();
                        _restartMediaStreamPending = true;
                    }
                }
                catch (Exception ex)
                {
                    StreamError(ex.StackTrace);
                    Monitoring.Logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Background worker method that handles the complete stream startup process including pipe management
        /// </summary>
        /// <param name="sender">The background worker instance</param>
        /// <param name="e">Background worker event arguments containing cancellation token</param>
        /// <remarks>
        /// 1. Establishes stream connection and determines stream capabilities
        /// 2. Creates cross-process pipes (PipedFramesHandler and PipedSoundPlayer) for frame sharing
        /// 3. Waits for pipe connections with timeout handling
        /// 4. Configures decoder with established pipes for real-time frame distribution
        /// 5. Reuses cached stream metadata when it still matches the camera settings
        /// </remarks>
        private void bgWorker_DoMediaStreamWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var bgwSender = (BackgroundWorker)sender;

                if (bgwSender.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // Media counts as not flowing until frames come from the new pipes. Setting it
                // true later raises FirstFrameShown again.
                IsMediaFlowing = false;

                // An active decoder is not rebuilt; only its health check is ensured. The pipe
                // setup below runs only when the stream is down.
                if (!_mediaStreamDecoder.IsStreamActive)
                {
                    StreamMetaData = null;

                    try
                    {
                        // Cached metadata is reused only when quality level, URL hash and fisheye
                        // flag all still match the current settings. Any change forces fresh
                        // metadata from the stream.
                        if (_cameraProperties.MetaData != null &&
                            _cameraProperties.ViewingQualityLevel == _cameraProperties.MetaData.QualityLevel &&
                            Utils.CountHash(_cameraProperties.Path).Equals(_cameraProperties.MetaData.UrlHash) &&
                            _cameraProperties.IsFisheye == _cameraProperties.MetaData.IsFisheye)
                        {
                            StreamMetaData = _cameraProperties.MetaData;
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error(ex);
                    }

                    var pipedFramesHandler = new PipedFramesHandler(
                        _cameraProperties.Id,
                        _mediaStreamDecoder.ViewingResolutionRatio,
                        StreamMetaData,
                        _cameraProperties.RecordingBeforeMotionDuration,
                        _cameraProperties.RecordingMode == IpCameraViewer.Tools.Static.Const.RecordingMode.MOTION_DETECTION);

                    // Subscribed before StartListener, so metadata reported by the first frames is
                    // not missed.
                    pipedFramesHandler.StreamMetaDataChanged += PipedFramesHandler_StreamMetaDataChanged;

                    // Subscribes on the UI thread through Dispatcher.Invoke, so this worker blocks
                    // until the handler is attached.
                    AddEventHandlersToPipeRecorder(pipedFramesHandler.VideoRecorder);

                    pipedFramesHandler.StartListener();

                    PipedSoundPlayer pipedSoundPlayer = null;
                    // MJPEG never gets a sound pipe, and no sound pipe is made without audio
                    // tracks or an audio device.
                    if (_cameraProperties.StreamMode != IpCameraViewer.Tools.Static.Const.StreamMode.MJPEG &&
                        _cameraProperties.AudioTracksCounter > 0 &&
                        MediaUtils.IsAudioDeviceAvailable)
                    {
                        // -1 in the setting means unset. The volume is a percentage scaled to
                        // 0..1, so 80 gives 0.8.
                        float vol = (Properties.Settings.Default.SoundVolume != -1 ? Properties.Settings.Default.SoundVolume : IpCameraViewer.Tools.Static.Const.SOUND_DEFAULT_VOLUME) / 100f;
                        pipedSoundPlayer = new PipedSoundPlayer(
                            _cameraProperties.Id,
                            vol,
                            IsSoundMute);
                        pipedSoundPlayer.StartListener();
                    }

                    DateTime dt = DateTime.Now;
                    bool successfulConnection = true;

                    // Polls every 100 ms until every created pipe has left the None state,
                    // cancellation is requested, or PIPE_WAITING_TIMEOUT milliseconds pass.
                    while (pipedFramesHandler.State == PipedFramesHandler.PipeState.Inited ||
                           (pipedSoundPlayer != null && pipedSoundPlayer.State == PipedSoundPlayer.PipeState.None))
                    {
                        if (bgwSender.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        if ((DateTime.Now - dt).TotalMilliseconds > IpCameraViewer.Tools.Static.Const.PIPE_WAITING_TIMEOUT)
                        {
                            successfulConnection = false;
                            break;
                        }

                        Thread.Sleep(100);
                    }

                    // The cancellation check is repeated after the wait, because a cancel may
                    // arrive after the last poll.
                    if (successfulConnection)
                    {
                        if (bgwSender.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        // Remote view is blocked when no remote input is set or the receiver did
                        // not respond during InitMediaStream.
                        _mediaStreamDecoder.IsRemoteViewBlocked = string.IsNullOrEmpty(_cameraProperties.RemoteInput) || !_isRemoteReceiverAvailable;

                        // The pipes must be set before ParseStream, because the decoder writes
                        // frames and sound into them.
                        _mediaStreamDecoder.SetPipes(pipedFramesHandler, pipedSoundPlayer);

                        _mediaStreamDecoder.ParseStream();
                    }
                    else
                    {
                        // Stored in Result by the catch below, so the completion handler reports
                        // it through StreamError.
                        throw new Exception("unable to connect pipes");
                    }
                }
                else
                {
                    _mediaStreamDecoder.EnsureHealthDispatcher();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
                e.Result = ex;
            }
        }

        /// <summary>
        /// Handles updates to stream metadata including resolution changes
        /// </summary>
        /// <param name="sender">The updated stream metadata</param>
        /// <param name="e">Event arguments</param>
        /// <remarks>
        /// This method stores the changed stream metadata together with the camera's URL hash,
        /// quality level and fisheye setting so it can be reused on the next connection.
        /// </remarks>
        private void PipedFramesHandler_StreamMetaDataChanged(object sender, EventArgs e)
        {
            try
            {
                StreamMetaData = (StreamMetaInfo)sender;
                StreamMetaData.UrlHash = Utils.CountHash(_cameraProperties.Path);
                StreamMetaData.QualityLevel = _cameraProperties.ViewingQualityLevel;
                StreamMetaData.IsFisheye = _cameraProperties.IsFisheye;
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Handles the completion of the background stream worker and manages retry logic
        /// </summary>
        /// <param name="sender">The background worker that completed</param>
        /// <param name="e">Completion arguments including any error details</param>
        /// <remarks>
        /// This method:
        /// - Handles worker completion and cleanup
        /// - Manages pending restart requests if a restart was requested while worker was busy
        /// - Checks for cancellation to avoid unnecessary error logging
        /// - Processes exceptions that occurred during stream startup
        /// </remarks>
        private void _bgWorkerMediaStream_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Cancelled runs are not reported as errors. Only a failure stored in Result
                // triggers the error path.
                if (!e.Cancelled && e.Result is Exception)
                {
                    StreamError("e.Result: " + e.Result?.ToString());
                }

                var bgw = sender as BackgroundWorker;
                // Only clears the field when it still refers to this worker. A worker created in
                // the meantime is kept.
                if (ReferenceEquals(_bgWorkerMediaStream, bgw))
                {
                    _bgWorkerMediaStream = null;
                }

                // Performs the restart that StartMediaStream requested while a worker was busy,
                // unless shutdown or disposal has begun.
                if (_restartMediaStreamPending && !_isStopping && !_disposed)
                {
                    _restartMediaStreamPending = false;
                    StartMediaStream();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Starts the reconnection timer for handling stream failures
        /// </summary>
        /// <remarks>
        /// Initializes a DispatcherTimer with the configured retry interval and starts
        /// monitoring the connection health. The timer will periodically check if frames
        /// are being received and attempt reconnection if the stream appears to be stalled,
        /// providing automatic recovery from temporary outages or network issues.
        /// </remarks>
        private void StartTryoutTimer()
        {
            // Any running timer is stopped first, so repeated errors keep only one reconnect timer
            // active.
            StopTryoutTimer();

            try
            {
                _tryoutDispatcher = new DispatcherTimer();
                _tryoutDispatcher.Tick += DispatcherTimer_Tick;
                _tryoutDispatcher.Interval = new TimeSpan(0, 0, IpCameraViewer.Tools.Static.Const.CONNECTION_TRYOUT_DELAY);
                _tryoutDispatcher.Start();
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Stops the reconnection timer if it is currently running
        /// </summary>
        /// <remarks>
        /// Safely stops and disables the reconnection timer used for automatic stream
        /// recovery. This prevents unnecessary reconnection attempts when the stream
        /// has been intentionally stopped or when cleaning up resources.
        /// </remarks>
        private void StopTryoutTimer()
        {
            try
            {
                if (_tryoutDispatcher != null &&
                    _tryoutDispatcher.IsEnabled)
                {
                    _tryoutDispatcher.Stop();
                    _tryoutDispatcher.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Handles periodic checks for stalled video streams and attempts reconnection when needed
        /// </summary>
        /// <param name="sender">The timer that triggered the event</param>
        /// <param name="e">Event arguments</param>
        /// <remarks>
        /// This method implements a simple ping-like mechanism to detect stream issues by checking
        /// how long it has been since the last frame was displayed. If no start-up is in progress,
        /// no frame has been shown recently and the decoder is not active, it assumes the stream
        /// has died and attempts to restart it while displaying a progress indicator to the user.
        /// </remarks>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Reconnection happens only when no startup worker exists, no frame has been shown
            // within NetConnectionTimeout milliseconds, and the decoder is not active. Any one of
            // these leaves the stream alone.
            if (_bgWorkerMediaStream != null || (DateTime.Now - _lastTimeFrameShown).TotalMilliseconds <= Utils.NetConnectionTimeout ||
                _mediaStreamDecoder != null && _mediaStreamDecoder.IsStreamActive)
            {
            }
            else
            {
                StreamError($"Last frame shown delay: {(DateTime.Now - _lastTimeFrameShown).TotalMilliseconds} ms");
                ShowProgressRing();

                try
                {
                    if (!_isStopping)
                    {
                        StartMediaStream();
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }
            }
        }
        #endregion
        #region UI Event Notifications
        /// <summary>
        /// Notifies subscribers that the video stream has been lost or broken
        /// </summary>
        /// <remarks>
        /// This method triggers the VideoBroken event, allowing UI components to update
        /// their display state to indicate that the video feed is no longer available.
        /// Updates the internal flag to false to reflect that media flow has stopped.
        /// </remarks>
        private void ShowVideoBroken()
        {
            IsMediaFlowing = false;

            if (VideoBroken != null)
            {
                VideoBroken(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Notifies subscribers that video initialization has started
        /// </summary>
        /// <remarks>
        /// This method triggers the VideoStarted event to display initialization animations
        /// and loading indicators while the stream is being established.
        /// </remarks>
        private void ShowVideoStarted()
        {
            if (VideoStarted != null)
            {
                VideoStarted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Notifies subscribers that stream connection is in progress
        /// </summary>
        /// <remarks>
        /// This method triggers the ConnectionInProgress event to display progress rings
        /// and other visual feedback during stream connection establishment or reconnection.
        /// </remarks>
        private void ShowProgressRing()
        {
            if (ConnectionInProgress != null)
            {
                ConnectionInProgress(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Passes a decoded frame to UI consumers through the ImageReady event
        /// </summary>
        /// <param name="avFrame">The frame data to be displayed</param>
        /// <param name="frameBuffer">Optional raw byte buffer handed to UI consumers</param>
        /// <remarks>
        /// 1. Validates frame properties (non-zero dimensions)
        /// 2. Triggers ImageReady event for UI consumers
        /// 3. Updates the _lastTimeFrameShown timestamp used by health checks to detect stream stalls
        /// </remarks>
        private void ShowImage(AVFrame avFrame, byte[] frameBuffer = null)
        {
            try
            {
                if (_disposed || _isStopping || avFrame.width == 0 || avFrame.height == 0) return;

                if (ImageReady != null)
                {
                    ImageReady(this, new ImageReadyEventArgs(avFrame, frameBuffer));
                    _lastTimeFrameShown = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                StreamError($"Exception: {ex.StackTrace}");
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Handles the first frame display event and triggers initial post-connection operations
        /// </summary>
        /// <param name="sender">The media engine instance</param>
        /// <param name="e">Event arguments</param>
        /// <remarks>
        /// This method processes the FirstFrameShown event which occurs when the first video
        /// frame is successfully rendered. It marks the successful completion of the connection
        /// process and initiates associated background tasks including:
        /// - UDP transport validation
        /// - Audio track availability checking
        /// - Remote view setting validation
        /// - Stream metadata persistence
        /// </remarks>
        private void MediaEngine_FirstFrameShown(object sender, EventArgs e)
        {
            if (_disposed) return;
            ShowVideoStarted();
            CheckSettingsChanged();
        }

        private void CheckSettingsChanged()
        {
            if (_disposed) return;

            // The checks that save settings run on the pool so the first frame is not delayed.
            // Each one checks _disposed again.
            Task.Run(() =>
            {
                try
                {
                    CheckUdpSettings();
                    CheckAudioSettings();
                    CheckRemoteViewSettings();
                    CheckStreamMetaInfo();
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }
            }).ContinueWith(t =>
            {
                if (t.Exception != null) Monitoring.Logger.Error("Task Error: " + t.Exception?.ToString());
            });
        }

        private void MediaDecoder_ChangeTransportRequested(object sender, EventArgs e)
        {
            if (_disposed) return;
            // The transport is switched only for a camera that has never connected and is not
            // flowing now. A working transport is never toggled.
            if (_isMediaFlowing || MediaUtils.WasCameraEverConnected(_cameraProperties.Id)) return;
            if (_mediaStreamDecoder is RtspDecoder)
            {
                // Switches between the two modes on each request and saves the choice, so the next
                // connection attempt uses the other transport.
                if (_cameraProperties.TransportProtocol == IpCameraViewer.Tools.Static.Const.TransportProtocol.TCP)
                {
                    _cameraProperties.TransportProtocol = IpCameraViewer.Tools.Static.Const.TransportProtocol.UDP;
                }
                else
                {
                    _cameraProperties.TransportProtocol = IpCameraViewer.Tools.Static.Const.TransportProtocol.TCP;
                }

                _cameraProperties.Save();
            }
        }
        private void CheckUdpSettings()
        {
            if (_disposed) return;
            // When TCP+UDP was configured but the decoder ended up on UDP only, UDP only is saved,
            // so later connections skip the fallback.
            if (_mediaStreamDecoder is RtspDecoder &&
              (int)_cameraProperties.TransportProtocol == (int)IpCameraViewer.Tools.Static.Const.TransportProtocol.TCP &&
              _mediaStreamDecoder.IsUdpOnlyTransport)
            {
                _cameraProperties.TransportProtocol = IpCameraViewer.Tools.Static.Const.TransportProtocol.UDP;
                _cameraProperties.Save();
            }
        }

        private void CheckAudioSettings()
        {
            if (_disposed) return;
            // When FFmpeg checked the audio and sound still could not be enabled, the track
            // counter is saved as 0. Later connections then open without audio.
            if (_mediaStreamDecoder is RtspDecoder &&
              _cameraProperties.AudioTracksCounter > 0 &&
              MediaUtils.IsAudioDeviceAvailable &&
              !_mediaStreamDecoder.IsSoundEnabled &&
              _mediaStreamDecoder.IsSoundCheckedByFFmpeg)
            {
                _cameraProperties.AudioTracksCounter = 0;
                _cameraProperties.Save();
                Monitoring.Logger.Error("BadDeviceId, CheckAudioSettings, disable sound");
            }
        }

        private void CheckRemoteViewSettings()
        {
            if (_disposed) return;
            // Remote access is blocked due to connectivity issues - disable temporarily but preserve settings
            if (_mediaStreamDecoder.IsRemoteViewBlocked && dictionaryIsRemoteReceiverAvailable.ContainsKey(_cameraProperties.Id) && dictionaryIsRemoteReceiverAvailable[_cameraProperties.Id] && _cameraProperties.RemoteInput != null)
            {
                // Backup current remote settings before clearing (copy, not reference)
                _remoteInputBackup = _cameraProperties.RemoteInput;
                // The outputs are copied into a new list, because the Clear below would otherwise
                // also empty the backup.
                _remoteOutputsBackup = _cameraProperties.RemoteOutputs != null
                    ? new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>(_cameraProperties.RemoteOutputs)
                    : null;

                // Temporarily clear remote access
                _cameraProperties.RemoteInput = null;
                _cameraProperties.RemoteOutputs.Clear();
                _cameraProperties.Save();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    ParentWindow.UpdateCamerasPropertiesCache();
                }, DispatcherPriority.DataBind);
            }

            // Remote access is restored after connectivity recovery - restore backed up settings
            if (!_mediaStreamDecoder.IsRemoteViewBlocked && _remoteInputBackup != null && string.IsNullOrEmpty(_cameraProperties.RemoteInput))
            {
                Monitoring.Logger.DebugOut($"Restoring remote access for camera {_cameraProperties.Id} after connectivity recovery");

                // Restore remote access settings from backup
                _cameraProperties.RemoteInput = _remoteInputBackup;
                if (_remoteOutputsBackup != null)
                {
                    _cameraProperties.RemoteOutputs.Clear();
                    foreach (var output in _remoteOutputsBackup)
                    {
                        _cameraProperties.RemoteOutputs.Add(output);
                    }
                }
                _cameraProperties.Save();

                // Clear backups after restoration
                _remoteInputBackup = null;
                _remoteOutputsBackup = null;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    ParentWindow.UpdateCamerasPropertiesCache();
                }, DispatcherPriority.DataBind);
            }
        }

        private void CheckStreamMetaInfo()
        {
            if (_disposed) return;
            // Saves when nothing is stored yet, or when fresh metadata differs from the stored
            // value. A null StreamMetaData never replaces existing metadata.
            if (_cameraProperties.MetaData == null || StreamMetaData != null && !_cameraProperties.MetaData.Equals(StreamMetaData))
            {
                _cameraProperties.MetaData = StreamMetaData;
                _cameraProperties.Save();
            }
            else
            {
            }
        }

        private async void MediaStreamDecoder_Error(object sender, ErrorEventArgs e)
        {
            if (_disposed) return;
            if (!_isStopping && Application.Current != null)
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    StreamError("MediaStreamDecoder_Error: " + e.GetException()?.ToString() + "; " +
                        (e.GetException() != null ? e.GetException().Message + ": " + e.GetException().StackTrace : string.Empty));
                }), DispatcherPriority.Normal);
            }
        }

        public void StreamError(string sourceMessage)
        {
            if (_isStopping) return;
            try
            {
                // A stream failure also marks this camera's remote receiver as unavailable for the
                // shared availability table.
                if (!string.IsNullOrEmpty(RemoteReceiverUrl))
                {
                    dictionaryIsRemoteReceiverAvailable[_cameraProperties.Id] = false;
                }

                if (_mediaStreamDecoder != null)
                {
                    _mediaStreamDecoder.DestroyStreamDecoding("StreamError: " + sourceMessage);
                }

                ShowVideoBroken();

                // Clean up background worker to allow reconnection attempts
                if (_bgWorkerMediaStream != null)
                {
                    try
                    {
                        // A busy worker is only cancelled. Its completion handler clears the
                        // field, so reconnection can start a new one.
                        if (_bgWorkerMediaStream.IsBusy)
                        {
                            _bgWorkerMediaStream.CancelAsync();
                        }
                        else
                        {
                            _bgWorkerMediaStream = null;
                        }
                    }
                    catch
                    {
                        // Background worker might already be disposed
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }

            try
            {
                if (!_isStopping)
                {
                    // Every error outside shutdown starts the reconnect timer. This is what drives
                    // automatic recovery.
                    StartTryoutTimer();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }
        #endregion

        #region Video Recording

        public Task<bool> StartRecordingAsync()
        {
            return Task.Run(() => StartRecording());
        }

        /// <summary>
        /// Starts recording video from the media stream to a temporary file
        /// </summary>
        /// <returns>Task that resolves to true if recording started successfully, false otherwise</returns>
        /// <remarks>
        /// This method:
        /// - Checks if recording is already in progress
        /// - Resolves and validates the recording directory, storing a changed path in the camera settings
        /// - Uses the buffer start time (or the current time) for the temp file name
        /// - Starts actual recording
        /// </remarks>
        public async Task<bool> StartRecording()
        {
            try
            {
                if (VideoRecorder == null) return false;
                if (VideoRecorder.IsVideoRecorded)
                {
                    return true;
                }

                var videoRecPath = await MediaUtils.GetVideoRecordingPathAsync(_cameraProperties);

                // A missing or nonexistent folder marks the record path unaccessible and raises
                // RecordPathUnaccessable. IsVideoRecordOn is not set.
                if (videoRecPath == null || !videoRecPath.Exists)
                {
                    if (RecordPathUnaccessable != null)
                    {
                        RecordPathUnaccessable(this, new GeneralEventArgs(videoRecPath));
                    }

                    IsRecordUnaccessable = true;
                    return false;
                }

                // When the resolved folder differs from the stored one, it is saved and the stored
                // archive credentials are cleared.
                if (videoRecPath.FullName != _cameraProperties.ArchivePath)
                {
                    _cameraProperties.ArchivePath = videoRecPath.FullName;
                    _cameraProperties.ArchiveLogin = "";
                    _cameraProperties.ArchivePassword = "";
                    _cameraProperties.Save();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Recording path changed - invalidate cache
                        ParentWindow.UpdateCamerasPropertiesCache();
                    }, DispatcherPriority.DataBind);
                }

                // Determine correct timestamp based on buffer content
                DateTime? bufferStartTimeNullable = VideoRecorder.GetBufferStartTime();
                // Named after the first buffered frame when a pre-motion buffer exists, so the
                // file time matches its first frame rather than the moment recording was switched
                // on.
                DateTime dateTime = bufferStartTimeNullable ?? DateTime.Now;
                Monitoring.Logger.DebugOut("!!!! dateTime = " + dateTime.ToLongTimeString() + "; delta, seconds: " + (DateTime.Now - dateTime).TotalSeconds);
                string filePath = MediaUtils.GetTempMediaFilePath_FFmpeg(_cameraProperties.Id, dateTime);

                VideoRecorder.StartRecording(filePath);

                IsVideoRecordOn = true;
                return true;
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }

            // After an exception the result reports whether the recorder is recording anyway.
            return VideoRecorder != null && VideoRecorder.IsVideoRecorded;
        }

        /// <summary>
        /// Processes video files in temporary storage with conversion and cleanup handling
        /// </summary>
        /// <param name="filePath">Path to the raw recorded video file in temp directory</param>
        /// <param name="deleteOldFiles">Whether to remove temporary files after processing</param>
        /// <param name="encodeTs">Whether to encode the video with transformations (rotation, reflection)</param>
        /// <param name="encoderProcessesCounter">Current count of active FFmpeg processes</param>
        /// <param name="videoConversionEnabled">Whether the conversion path is used instead of a direct copy</param>
        /// <returns>Updated count of active encoder processes</returns>
        /// 
        /// <remarks>
        /// This method:
        /// - Extracts metadata from filename to identify source camera
        /// - Retrieves camera properties for processing options
        /// - Validates file paths and camera settings
        /// - Checks for existing processed files to avoid duplicates
        /// - Handles cleanup of orphaned/incomplete temporary files
        /// - Manages resource usage by limiting concurrent processes
        /// - Determines appropriate processing path:
        ///   * Video conversion (rotation, reflection) for complex transformations
        ///   * Direct FFmpeg copy for simple container-to-container transfers
        /// - Tracks encoding processes to control system load
        /// </remarks>
        public static async Task<int> ProcessVideoFile_InTempFolder(
            string filePath,
            bool deleteOldFiles,
            bool encodeTs,
            int encoderProcessesCounter,
            bool videoConversionEnabled)
        {
            try
            {
                // Temp names hold parts by index: [0] is the camera Id, [2] is the recording date
                // and [3] is the destination file name. An unparseable name is left alone.
                var tempFileNameParts = MediaUtils.GetTempMediaFilePathParts(new FileInfo(filePath).Name);
                if (tempFileNameParts == null)
                {
                    return encoderProcessesCounter;
                }

                var cameraId = (long)tempFileNameParts[0];
                var cameraProperties = CameraProperties.GetInstance(cameraId, true);
                // A camera that no longer exists has its temp file deleted, and only when
                // deleteOldFiles is set.
                if (cameraProperties == null)
                {
                    // Clean up orphaned temp files from removed cameras
                    if (deleteOldFiles)
                    {
                        try { File.Delete(filePath); } catch (Exception ex) { Monitoring.Logger.Error(ex); }
                    }
                    return encoderProcessesCounter;
                }

                // The destination folder is named after the recording date from the file name, not
                // the current date.
                var folderName = ((DateTime)tempFileNameParts[2]).ToString(IpCameraViewer.Tools.Static.Const.FOLDER_DATE_FORMAT);
                var videoRecPath = await MediaUtils.GetVideoRecordingPathAsync(cameraProperties, folderName);
                if (videoRecPath == null)
                {
                    return encoderProcessesCounter;
                }

                var pathDest = videoRecPath.FullName + Path.DirectorySeparatorChar
                    + (string)tempFileNameParts[3] + IpCameraViewer.Tools.Static.Const.VIDEO_ARCHIVE_FILE_EXTENSION;

                var isDestVideoExists = new FileInfo(pathDest).Exists;
                var isSourceTempExists = new FileInfo(filePath).Exists;
                var isCopyingStarted = _listCopyOrEncodingInProgress.ContainsKey(filePath);
                // The ".txt" file beside the temp file marks that the destination for this source
                // is complete. The branches below depend on which of destination, source and
                // marker exist.
                var isTxtExists = new FileInfo(filePath + ".txt").Exists;

                // Destination file exists but is empty although the .txt marker is present
                if (isDestVideoExists & isTxtExists && new FileInfo(pathDest).Length == 0)
                {
                    // Remove empty destination file and check if source should also be removed
                    try
                    {
                        File.Delete(pathDest);
                        File.Delete(filePath + ".txt");
                        var ffprobeChecker = new FFprobeChecker();
                        var streamInfo = ffprobeChecker.GetVideoInfo(filePath);
                        if (streamInfo == null || streamInfo.DurationMinusStart.TotalSeconds <= 1)
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch (Exception ex) { Monitoring.Logger.Error(ex); }
                    return encoderProcessesCounter;
                }

                // Destination and marker both exist: the work is done, so the source, the marker
                // and the intermediate calm-down copy are removed.
                if (isDestVideoExists & isTxtExists)
                {
                    // Destination file is complete - clean up source files if requested
                    if (isSourceTempExists & deleteOldFiles)
                    {
                        try
                        {
                            File.Delete(filePath);
                            File.Delete(filePath + ".txt");
                            var calmDownFilePath = pathDest.Replace(
                                IpCameraViewer.Tools.Static.Const.VIDEO_ARCHIVE_FILE_EXTENSION,
                                IpCameraViewer.Tools.Static.Const.RTSP_CALM_DOWN_FILE_EXTENSION);
                            File.Delete(calmDownFilePath);
                        }
                        catch (Exception ex) { Monitoring.Logger.Error(ex); }
                    }
                    return encoderProcessesCounter;
                }

                // Source and marker without a destination are cleared only when deleteOldFiles is
                // set. The source is never converted again.
                if (isSourceTempExists & isTxtExists)
                {
                    // Source file with marker but no destination - remove source if cleanup requested
                    if (deleteOldFiles)
                    {
                        try
                        {
                            File.Delete(filePath);
                            File.Delete(filePath + ".txt");
                        }
                        catch (Exception ex) { Monitoring.Logger.Error(ex); }
                    }
                    return encoderProcessesCounter;
                }

                // A file already handed to a copy or encode in this process is skipped, so one
                // source is never converted twice at once.
                if (isCopyingStarted)
                {
                    return encoderProcessesCounter;
                }

                // Remove orphaned destination file without markers
                if (isDestVideoExists & isSourceTempExists && !isTxtExists && !isCopyingStarted)
                {
                    try { File.Delete(pathDest); }
                    catch (Exception ex) { Monitoring.Logger.Error(ex); }
                    return encoderProcessesCounter;
                }

                // Count active encoder processes to manage resource usage
                try
                {
                    var encodersRunning = Process.GetProcessesByName(MediaStreamProcessor.Constants.FFMPEG_ENCODER_NAME);
                    try
                    {
                        // Running encoder processes can only raise the counter. Encoders started
                        // by other paths or instances count toward the limit too.
                        if (encoderProcessesCounter < encodersRunning.Length)
                        {
                            encoderProcessesCounter = encodersRunning.Length;
                        }
                    }
                    finally
                    {
                        foreach (var p in encodersRunning)
                            p.Dispose();
                    }
                }
                catch (Exception ex) { Monitoring.Logger.Error(ex); }

                // Limit concurrent encoding to prevent system overload
                if (encoderProcessesCounter > Environment.ProcessorCount - 1)
                {
                    return encoderProcessesCounter;
                }

                // Process source file if destination doesn't exist
                if (isSourceTempExists && !isDestVideoExists && !isTxtExists && !isCopyingStarted)
                {
                    try
                    {
                        if (videoConversionEnabled)
                        {
                            var calmDownFilePath = pathDest.Replace(IpCameraViewer.Tools.Static.Const.VIDEO_ARCHIVE_FILE_EXTENSION, IpCameraViewer.Tools.Static.Const.RTSP_CALM_DOWN_FILE_EXTENSION);

                            // The calm-down copy is made once. Later passes reuse it if it already
                            // exists.
                            if (!new FileInfo(calmDownFilePath).Exists)
                            {
                                Utils.CopyVideo(filePath, calmDownFilePath);
                            }

                            // The dual-step process is used: the first step destroyes RTSP stream timings, the second step restores proper timings
                            if (encodeTs)
                            {
                                // Create display transformations (rotation and/or reflection)
                                string filterGraph = "null";
                                switch (cameraProperties.RotateAngle)
                                {
                                    case 0:
                                        if (cameraProperties.IsReflect) filterGraph = "hflip";
                                        break;
                                    case 90:
                                        if (cameraProperties.IsReflect) filterGraph = "hflip, "; else filterGraph = " ";
                                        filterGraph += "transpose=1";
                                        break;
                                    case 180:
                                        if (cameraProperties.IsReflect) filterGraph = "hflip, "; else filterGraph = " ";
                                        filterGraph += "transpose=1,transpose=1";
                                        break;
                                    case 270:
                                        if (cameraProperties.IsReflect) filterGraph = "hflip, "; else filterGraph = " ";
                                        filterGraph += "transpose=1,transpose=1,transpose=1";
                                        break;
                                }

                                // Lower qscale means higher quality: 3 for the high bitrate, 10
                                // for the low bitrate, 5 for the default bitrate or above, and 7
                                // for anything between low and default.
                                int qscale;
                                if (cameraProperties.RecordingBitRate == Constants.RECORDING_BITRATE_HIGH)
                                {
                                    qscale = 3; // Best quality
                                }
                                else if (cameraProperties.RecordingBitRate == Constants.RECORDING_BITRATE_LOW)
                                {
                                    qscale = 10; // Lower quality, smaller file
                                }
                                else if (cameraProperties.RecordingBitRate >= Constants.RECORDING_BITRATE_DEFAULT)
                                {
                                    qscale = 5;  // Good quality
                                }
                                else
                                {
                                    qscale = 7;  // Medium quality
                                }

                                Utils.EncodeVideo(calmDownFilePath, pathDest, cameraProperties.RecordingBitRate, cameraProperties.RecordingFrameRate, filterGraph, qscale, filePath);

                                // Marked in progress only after the call returns. Later passes
                                // then take the isCopyingStarted branch for this file.
                                _listCopyOrEncodingInProgress.TryAdd(filePath, true);
                                encoderProcessesCounter++;
                            }
                        }
                        else
                        {
                            Utils.CopyVideo_FFmpeg(filePath, pathDest, cameraProperties.StreamMode == IpCameraViewer.Tools.Static.Const.StreamMode.MJPEG, cameraProperties.IsFisheye, cameraProperties.TransportProtocol == IpCameraViewer.Tools.Static.Const.TransportProtocol.UDP, cameraProperties.StreamMode == IpCameraViewer.Tools.Static.Const.StreamMode.WEBCAM);

                            _listCopyOrEncodingInProgress.TryAdd(filePath, true);
                            encoderProcessesCounter++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }

            return encoderProcessesCounter;
        }

        /// <summary>
        /// Monitors recording duration and automatically rotates recordings at specified intervals
        /// </summary>
        /// <remarks>
        /// This method finishes the current recording when the record path is unaccessible or
        /// the recording schedule no longer allows it. When the recording reaches its time limit,
        /// it finishes the current recording, removes old records and starts a new one. If the
        /// recorder is not recording while recording is on, recording is restarted.
        /// </remarks>
        public async void CheckRecordingDuration()
        {
            try
            {
                var videoRecorder = VideoRecorder;

                if (IsVideoRecordOn)
                {
                    if (IsRecordUnaccessable)
                    {
                        // Finishing RECORD because IsRecordUnaccessable
                        Monitoring.Logger.DebugOut("FINISH RECORDING[6]: MediaEngine.CheckRecordingDuration(), IsRecordUnaccessable: " + DateTime.Now.ToLongTimeString());
                        await FinishRecordingAsync(videoRecorder);
                        RecordingStopped?.Invoke(this, EventArgs.Empty);
                    }
                    else if (_cameraProperties.IsRecordingScheduleSet && !MediaUtils.IsDateTimeAllowed(_cameraProperties.RecordingSchedule, DateTime.Now))
                    {
                        // Finishing RECORD because of IsRecordingScheduleSet
                        Monitoring.Logger.DebugOut("FINISH RECORDING[7]: MediaEngine.CheckRecordingDuration(), !IsDateTimeAllowed: " + DateTime.Now.ToLongTimeString());
                        await FinishRecordingAsync(videoRecorder);
                        RecordingStopped?.Invoke(this, EventArgs.Empty);
                    }
                    else if (ParentWindow != null)
                    {
                        if (videoRecorder.IsVideoRecorded)
                        {
                            // The elapsed time minus RecordingStartTimeBufferDelta is compared
                            // with the configured duration. Example: with a 5000 ms pre-buffer and
                            // a 600000 ms duration, the file rolls over 605 s after
                            // RecordingStartTime.
                            if ((DateTime.Now - videoRecorder.RecordingStartTime).TotalMilliseconds - videoRecorder.RecordingStartTimeBufferDelta > ParentWindow.DynamicAdvancedSettings.VideoRecordDurationMilliSeconds)
                            {
                                // Finishing RECORD because duration overrun (continues record)
                                Monitoring.Logger.DebugOut("FINISH RECORDING[8]: MediaEngine.CheckRecordingDuration(), continues record: " + DateTime.Now.ToLongTimeString());
                                // Finish, then cleanup, then start, in this order. The closed file
                                // is included in retention and the new file gets a new start time.
                                await FinishRecordingAsync(videoRecorder);

                                await RemoveOldRecordsAsync();
                                Monitoring.Logger.DebugOut("FINISH RECORDING[2]: MediaEngine.CheckRecordingDuration(): " + DateTime.Now.ToLongTimeString());

                                await StartRecordingAsync();
                            }
                        }
                        else
                        {
                            // Recording is on but the recorder is not recording - restart recording
                            Monitoring.Logger.DebugOut("FINISH RECORDING[3]: MediaEngine.CheckRecordingDuration(): " + DateTime.Now.ToLongTimeString());
                            await StartRecordingAsync();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        public Task FinishRecordingAsync(VideoRecorder videoRecorder)
        {
            // Nothing to finish when the recorder is neither recording nor holding a file name. A
            // null recorder still goes on so the flag is reset.
            if (videoRecorder != null && (!videoRecorder.IsVideoRecorded && string.IsNullOrEmpty(videoRecorder.FileNameRecorded)))
            {
                return Task.FromResult(false);
            }

            // Proactively signal pipe readers to switch to next recorder before finishing current one
            try
            {
                // The pipe handler switches to a new recorder before the old one stops, so frames
                // keep flowing to a live recorder during the stop.
                _mediaStreamDecoder?.PipedFrames?.SetupNewVideoRecorder();
            }
            catch (Exception ex) { Monitoring.Logger.Error(ex); }

            return Task.Run(() => FinishRecording(videoRecorder)).ContinueWith(t =>
            {
                if (t.Exception != null) Monitoring.Logger.Error("Task Error: " + t.Exception?.ToString());
            });
        }

        private void FinishRecording(VideoRecorder videoRecorder)
        {
            try
            {
                // Cleared before stopping, so duration checks running at the same time do not act
                // on this recorder again.
                IsVideoRecordOn = false;

                if (_cameraProperties != null && videoRecorder != null)
                {
                    if (videoRecorder.IsVideoRecorded)
                    {
                        try
                        {
                            videoRecorder.StopRecording();
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Logger.Error(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        #endregion

        #region Archive Management

        /// <summary>
        /// Removes old recording files that exceed the configured archive retention period
        /// </summary>
        /// <returns>Task representing the asynchronous cleanup operation</returns>
        /// <remarks>
        /// This method asynchronously triggers the record cleanup process to prevent
        /// unlimited growth of stored recordings. Based on the camera's ArchiveSize
        /// setting, it removes recordings older than the specified retention period to manage disk space.
        /// </remarks>
        public Task RemoveOldRecordsAsync()
        {
            return Task.Run(() => RemoveOldRecords()).ContinueWith(t =>
            {
                if (t.Exception != null) Monitoring.Logger.Error("Task Error: " + t.Exception?.ToString());
            });
        }

        /// <summary>
        /// Removes old recording files from both video and image archives based on retention settings
        /// </summary>
        public async void RemoveOldRecords()
        {
            try
            {
                // Unlimited archives are never cleaned. Only one cleanup worker per engine runs at
                // a time, and a request made while it is busy is dropped.
                if (_cameraProperties.ArchiveSize != IpCameraViewer.Tools.Static.Const.ARCHIVE_SIZE_UNLIMITED)
                {
                    if (_backworkerOldRecordsCleaner == null)
                    {
                        _backworkerOldRecordsCleaner = new BackgroundWorker();
                        _backworkerOldRecordsCleaner.DoWork += _backworkerOldRecordsCleaner_DoWork;
                    }

                    if (!_isStopping && !_backworkerOldRecordsCleaner.IsBusy)
                    {
                        var bw = _backworkerOldRecordsCleaner;
                        var dirInfoVideo = await MediaUtils.GetVideoRecordingPathAsync(_cameraProperties);
                        var dirInfoImage = await MediaUtils.GetEventImagesPathAsync(_cameraProperties);
                        // The folders and the size are taken now and passed as arguments, so the
                        // worker does not read camera settings while it runs.
                        bw.RunWorkerAsync(new object[] { dirInfoVideo, dirInfoImage, _cameraProperties.ArchiveSize });
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        private void _backworkerOldRecordsCleaner_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var objects = (object[])e.Argument;
                var dirInfoVideo = (DirectoryInfo)objects[0];
                var dirInfoImage = (DirectoryInfo)objects[1];
                var archiveSize = (int)objects[2];

                if (archiveSize == IpCameraViewer.Tools.Static.Const.ARCHIVE_SIZE_UNLIMITED)
                {
                    return;
                }

                // The static gate makes cleanup run one at a time across all engines, because
                // cameras can share archive folders.
                _oldRecordsCleanerGate.Wait();
                try
                {
                    RemoveOldFiles(dirInfoVideo, archiveSize, IpCameraViewer.Tools.Static.Const.ALLOWED_VIDEO_EXTENSIONS);
                    RemoveOldFiles(dirInfoImage, archiveSize, IpCameraViewer.Tools.Static.Const.ALLOWED_IMAGE_EXTENSIONS);
                }
                finally
                {
                    _oldRecordsCleanerGate.Release();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Recursively removes old files from directory structure based on retention policy
        /// </summary>
        /// <param name="dirInfo">Root directory to clean up</param>
        /// <param name="archiveSize">Archive retention period in hours</param>
        /// <param name="allowedExtensions">Set of file extensions to process for cleanup</param>
        /// <remarks>
        /// This method recursively walks through the directory structure and removes files
        /// that are older than the specified archive retention period. It includes validation
        /// to ensure only files with recognized extensions are processed for deletion.
        /// Archive sizes are measured in hours, with ARCHIVE_SIZE_UNLIMITED meaning no cleanup is performed.
        /// </remarks>
        private void RemoveOldFiles(DirectoryInfo dirInfo, int archiveSize, HashSet<string> allowedExtensions)
        {
            if (archiveSize == IpCameraViewer.Tools.Static.Const.ARCHIVE_SIZE_UNLIMITED)
            {
                //nothing to do
            }
            else
            {
                // A file is removed once the cutoff is at or past its name time plus one record
                // duration. Example: with ArchiveSize 24 and a 10-minute duration, a file named
                // for 09:00 goes at 09:10 on the next day.
                var dt = DateTime.Now.AddHours(-archiveSize);

                if (Application.Current == null)
                {
                    return;
                }

                double recordDuration = IpCameraViewer.Tools.Static.Const.VIDEO_RECORD_MIN_DURATION;
                // Read through the dispatcher because ParentWindow is null on this worker thread.
                // If the read fails to change it, VIDEO_RECORD_MIN_DURATION is used.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    recordDuration = ParentWindow.DynamicAdvancedSettings.VideoRecordDurationMinutes;
                });

                // Only files with an allowed extension are touched, in all subfolders. The date
                // comes from the file name, not from the file's timestamps.
                foreach (var file in dirInfo.EnumerateFiles("*.*", SearchOption.AllDirectories).Where(s => allowedExtensions.Contains(s.Extension)).OrderByDescending(f => f.LastWriteTime))
                {
                    try
                    {
                        var fileDate = MediaUtils.GetDateTimeFromFileName(file.Name);

                        if (dt >= fileDate.AddMinutes(recordDuration))
                        {
                            MediaUtils.MoveToRecycleBin(file.FullName);

                            // Delete the date folder (its name matches the DateTime format) once it is empty
                            try
                            {
                                // Only folders whose name parses as a date folder are deleted.
                                // Delete without recursion fails while files remain, and that
                                // failure is swallowed.
                                if (DateTime.TryParseExact(file.Directory.Name, IpCameraViewer.Tools.Static.Const.FOLDER_DATE_FORMAT, null, System.Globalization.DateTimeStyles.None, out DateTime _))
                                {
                                    file.Directory.Delete();
                                }
                            }
                            catch (Exception)
                            {
                                // Folder is not empty yet or is locked
                                Thread.Sleep(200);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error(ex);
                    }
                }
            }
        }
        #endregion

        public bool IsShowContours { get; set; }

        public bool IsMotionDetectionEnabled
        {
            get
            {
                return _cameraProperties != null &&
                    _cameraProperties.RecordingMode == IpCameraViewer.Tools.Static.Const.RecordingMode.MOTION_DETECTION;
            }
        }

        public bool IsTempSensitivity { get; set; }
        public bool IsTempMotionAreas { get; set; }
        public float TempSensitivity { get; set; }
        public IList<System.Windows.Shapes.Polygon> TempMotionAreasList { get; set; }
        public System.Windows.Size TempMotionCanvasSize { get; set; }

        public MediaStreamDecoder MediaStreamDecoder { get { return _mediaStreamDecoder; } }

        #region Event Handlers

        /// <summary>
        /// Handles image ready events from the decoder and triggers motion detection processing
        /// </summary>
        /// <param name="sender">The decoder that generated the image</param>
        /// <param name="e">Image ready event arguments</param>
        /// <remarks>
        /// This method processes frames for motion detection when enabled and handles
        /// rate limiting to prevent excessive processing. It includes frame validation
        /// and null reference protection during shutdown scenarios.
        /// </remarks>
        private void MediaEngine_ImageReady(object sender, ImageReadyEventArgs e)
        {
            if (!IsMediaFlowing)
            {
                return;
            }
            else if (IsMotionDetectionEnabled || IsShowContours)
            {
                // Validate FrameBuffer before attempting motion detection
                if (e.FrameBuffer == null || e.FrameBuffer.Length == 0 || e.AVFrame.width <= 0 || e.AVFrame.height <= 0)
                {
                    return;
                }

                //Lets limit processing to maintain proper motion detection rate.
                //This also prevents Bitmap race condition issues (System.InvalidOperationException: 
                //'Object is currently in use elsewhere.'
                if ((DateTime.Now - _lastTimeMotionCheck).TotalMilliseconds < MotionDetectionCheckDelay_Flexible)
                {
                    return;
                }

                // At most one off-thread motion pass at a time. Frames that arrive while one is
                // running are skipped rather than queued.
                if (Interlocked.CompareExchange(ref _motionCheckInFlight, 1, 0) != 0)
                {
                    return;
                }

                // The timestamp is set before the pass starts, so the delay is counted from the
                // start of each check rather than from its end.
                _lastTimeMotionCheck = DateTime.Now;

                // Only the buffer and the size are captured. The AVFrame is not used off this
                // thread.
                var captureBuffer = e.FrameBuffer;
                var captureWidth = e.AVFrame.width;
                var captureHeight = e.AVFrame.height;

                Task.Run(() => ProcessMotionFrameOffThread(captureBuffer, captureWidth, captureHeight));
            }
            else if (IsVideoRecordOn)
            {
                // Serialises duration checks triggered by frames. CheckRecordingDuration is async
                // void, so the lock covers only its part up to the first await.
                lock (_locker)
                {
                    CheckRecordingDuration();
                }
            }
        }

        /// <summary>
        /// Off-thread motion detection processing - doesn't affect UI rendering
        /// </summary>
        private void ProcessMotionFrameOffThread(byte[] ringBuffer, int width, int height)
        {
            GCHandle pinnedHandle = default;

            try
            {
                if (_disposed || _isStopping || ringBuffer == null) return;

                // The buffer is pinned because the Bitmap reads it through a raw pointer. The GC
                // must not move it until the bitmap is disposed in the using block.
                pinnedHandle = GCHandle.Alloc(ringBuffer, GCHandleType.Pinned);

                // The stride width*3 assumes tightly packed 24-bit rows, so the buffer must hold
                // at least width*height*3 bytes.
                using (var tempBitmap = new Bitmap(width,
                    height, width * 3,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb,
                    pinnedHandle.AddrOfPinnedObject()))
                {
                    // Continue motion detection processing
                    CheckMotionDetectionAsync(tempBitmap).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error($"Motion detection off-thread: {ex}");
            }
            finally
            {
                if (pinnedHandle.IsAllocated)
                {
                    pinnedHandle.Free();
                }
                // Always cleared, even after an error, so ImageReady can start the next check.
                Interlocked.Exchange(ref _motionCheckInFlight, 0);
            }
        }

        /// <summary>
        /// Initializes the average frame from current frame using AVFrame-based Mat
        /// </summary>
        /// <param name="currentFrame">Current frame as Mat</param>
        private void InitializeAverageFrameFromAVFrame(Mat currentFrame)
        {
            try
            {
                _umatAverageFrame?.Dispose();

                using (Mat grayFrame = new Mat()) // Dispose grayscale frame
                {
                    using (Mat grayFrameFloat = new Mat()) // Dispose float frame
                    {
                        // Convert current frame to grayscale
                        if (currentFrame.NumberOfChannels == 3)
                        {
                            CvInvoke.CvtColor(currentFrame, grayFrame, ColorConversion.Bgr2Gray);
                        }
                        else if (currentFrame.NumberOfChannels == 1)
                        {
                            currentFrame.CopyTo(grayFrame);
                        }
                        else
                        {
                            // Handle 4+ channel formats
                            using (Mat tempColor = new Mat())
                            {
                                CvInvoke.CvtColor(currentFrame, tempColor, ColorConversion.Bgr2Gray);
                                tempColor.CopyTo(grayFrame);
                            }
                        }

                        // Convert to float32 format for proper accumulation
                        grayFrame.ConvertTo(grayFrameFloat, DepthType.Cv32F);
                        // The kernel and sigma match InitializeAverageFrame and the per-frame
                        // blur, so the background and the frames are smoothed the same way before
                        // they are compared.
                        CvInvoke.GaussianBlur(grayFrameFloat, grayFrameFloat, new Size(21, 21), 1.5);

                        // Initialize average frame - UMat owns its memory
                        _umatAverageFrame = new UMat();
                        grayFrameFloat.CopyTo(_umatAverageFrame);
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error($"Error in InitializeAverageFrameFromAVFrame: {ex}");

                // Backup initialization if main approach fails
                try
                {
                    _umatAverageFrame?.Dispose();
                    _umatAverageFrame = new UMat();
                    using (Mat backupGray = new Mat())
                    {
                        if (currentFrame.NumberOfChannels == 3)
                            CvInvoke.CvtColor(currentFrame, backupGray, ColorConversion.Bgr2Gray);
                        else
                            currentFrame.CopyTo(backupGray);
                        backupGray.ConvertTo(_umatAverageFrame, DepthType.Cv32F);
                    }
                }
                catch (Exception innerEx)
                {
                    Monitoring.Logger.Error($"Backup initialization failed: {innerEx}");
                }
            }
        }

        /// <summary>
        /// Sets the motion detection timeout for automatic recording cessation
        /// </summary>
        /// <param name="recordDuration">Recording duration after motion in seconds</param>
        /// <remarks>
        /// This method updates the timer that will automatically stop recording
        /// if no motion is detected within the specified time period. The time is also capped by the regular record duration parameter.
        /// It calculates the expiration time and applies it to the current video recorder instance.
        /// </remarks>
        public void SetTimeToStopMotionDetectedRecord(int recordDuration)
        {
            // The stop time only moves forward, and it never goes past the recording start plus
            // the regular record duration. Example: with the start at 10:00:00, a 600000 ms
            // duration and recordDuration 30, motion at 10:09:45 yields a candidate of 10:10:15.
            // That is past the 10:10:00 cap, so the stop time becomes 10:10:00.
            if (VideoRecorder == null) return;
            DateTime candidateTimeToStopRecord = DateTime.Now.AddSeconds(recordDuration);
            DateTime startTime = VideoRecorder != null && VideoRecorder.RecordingStartTime > DateTime.MinValue
                ? VideoRecorder.RecordingStartTime
                : DateTime.Now;

            // Capture UI value without capturing DynamicAdvancedSettings object
            var app = Application.Current;
            int recordDurationMilliSeconds;
            // MainWindow is read only on the UI thread. On any other thread the cap becomes
            // int.MaxValue milliseconds (about 24.8 days), which in practice leaves the stop time
            // uncapped.
            if (app != null && app.Dispatcher != null && app.Dispatcher.CheckAccess())
            {
                recordDurationMilliSeconds = (app.MainWindow as MainWindow)?.DynamicAdvancedSettings.VideoRecordDurationMilliSeconds ?? int.MaxValue;
            }
            else
            {
                recordDurationMilliSeconds = int.MaxValue;
            }

            DateTime maxTimeToStopRecord = startTime.AddMilliseconds(recordDurationMilliSeconds);

            // A candidate earlier than the current stop time is ignored, so a shorter
            // RecordingMotionDuration never shortens a stop time already set.
            bool isExtension = (VideoRecorder.TimeToStopMotionDetectedRecord == null || candidateTimeToStopRecord > VideoRecorder.TimeToStopMotionDetectedRecord) &&
                candidateTimeToStopRecord <= maxTimeToStopRecord;

            if (isExtension)
            {
                VideoRecorder.TimeToStopMotionDetectedRecord = candidateTimeToStopRecord;
            }
            else if (candidateTimeToStopRecord > maxTimeToStopRecord)
            {
                VideoRecorder.TimeToStopMotionDetectedRecord = maxTimeToStopRecord;
            }
        }
        /// <summary>
        /// A multiplier of 1 applies while contours are shown, or while nothing is recording and
        /// memory pressure is low. Otherwise it is 10. With a base delay of 200 ms, motion is then
        /// checked every 2000 ms.
        /// </summary>
        public int MotionDetectionCheckDelay_Flexible
        {
            get
            {
                return MotionDetectionCheckDelay * (IsShowContours || !IsVideoRecordOn && !MediaUtils.IsMemoryPressureHigh() ? 1 : 10);
            }
        }
        /// <summary>
        /// The delay is indexed by the viewing quality level. An out-of-range level falls back to
        /// entry 0 instead of throwing.
        /// </summary>
        public int MotionDetectionCheckDelay
        {
            get
            {
                if (_cameraProperties.ViewingQualityLevel < IpCameraViewer.Tools.Static.Const.MOTION_DETECTION_CHECK_DELAY.Length)
                {
                    return IpCameraViewer.Tools.Static.Const.MOTION_DETECTION_CHECK_DELAY[_cameraProperties.ViewingQualityLevel];
                }
                else return IpCameraViewer.Tools.Static.Const.MOTION_DETECTION_CHECK_DELAY[0];
            }
        }

        public bool IsVideoRecordOn { get; set; }
        public bool IsRecordUnaccessable { get; set; }
        #endregion
        #region Cleanup & Disposal

        /// <summary>
        /// Unbinds the media decoder and cleans up resources when the camera is no longer needed
        /// </summary>
        /// <remarks>
        /// This method safely shuts down the media streaming process by:
        /// - Setting the stopping flag to prevent new operations
        /// - Clearing event handlers from the media decoder
        /// - Stopping and disabling the reconnection timer
        /// - Finishing any active video recordings
        /// - Cleaning up old recordings based on retention settings
        /// This should be called before disposing of the camera to ensure clean shutdown.
        /// </remarks>
        public async void UnbindMediaDecoder()
        {
            // Set first so that frame, error and restart paths that check it stop starting new
            // work during the asynchronous shutdown below.
            _isStopping = true;

            try
            {
                if (_mediaStreamDecoder != null)
                {
                    _mediaStreamDecoder.ClearEventHadlers();
                }

                try
                {
                    if (_tryoutDispatcher != null)
                    {
                        _tryoutDispatcher.Stop();
                        _tryoutDispatcher.IsEnabled = false;
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }

                try
                {
                    Monitoring.Logger.DebugOut("FINISH RECORDING[9]: UnbindMediaDecoder: " + DateTime.Now.ToLongTimeString());
                    // The recording is finished before old records are removed, so the file just
                    // closed is part of the cleanup pass.
                    await FinishRecordingAsync(VideoRecorder);
                    await RemoveOldRecordsAsync();
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        public void ClearEvents()
        {
            try
            {
                if (ImageReady != null)
                {
                    // Removes every subscriber, including this engine's own ImageReady handler, so
                    // motion and duration checks stop with the display.
                    foreach (Delegate d in ImageReady.GetInvocationList())
                    {
                        ImageReady -= (EventHandler<ImageReadyEventArgs>)d;
                    }
                }

                if (Error != null)
                {
                    foreach (Delegate d in Error.GetInvocationList())
                    {
                        Error -= (EventHandler<ErrorEventArgs>)d;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Calculates the multiplier needed to map coordinates from display size to original recording size
        /// </summary>
        /// <param name="currentCanvasSize">Current canvas size in display (e.g., 640x480 visible)</param>
        /// <param name="originalCanvasSize">Original video size (e.g., 1920x1080)</param>
        /// <returns>Multiplier to scale coordinates to original size (e.g., 3.0x)</returns>
        /// <remarks>
        /// This method is critical for motion detection accuracy when users define motion areas
        /// on scaled video frames displayed on screen, but the actual processing happens on
        /// the original recorded resolution. It prevents false positives by ensuring coordinates
        /// are mapped to the correct resolution before motion area checking.
        /// Returns 1.0 if either size is invalid (zero or negative).
        /// </remarks>
        private double GetOriginalSizeMultiplier(System.Windows.Size currentCanvasSize, System.Windows.Size originalCanvasSize)
        {
            if (currentCanvasSize.Width > 0 && currentCanvasSize.Height > 0 &&
                originalCanvasSize.Width > 0 && originalCanvasSize.Height > 0)
            {
                var multiplierVertical = originalCanvasSize.Height / currentCanvasSize.Height;
                var multiplierHorizontal = originalCanvasSize.Width / currentCanvasSize.Width;
                var multiplier = multiplierVertical > multiplierHorizontal ? multiplierVertical : multiplierHorizontal;
                return Math.Round(multiplier, 4);
            }
            else return 1;
        }

        /// <summary>
        /// Properly disposes of all resources used by the MediaEngine
        /// </summary>
        public void Dispose()
        {
            // Move the cleanup off the UI thread
            if (Application.Current != null && Application.Current.Dispatcher.CheckAccess())
            {
                // On the UI thread the cleanup moves to the pool, because Dispose(true) can block
                // for several seconds waiting on the worker and the semaphore.
                Task.Run(() => Dispose(true));
            }
            else
            {
                // Direct disposal if not on the UI thread or no Application
                Dispose(true);
            }

            GC.SuppressFinalize(this);
        }

        private int _disposeStarted;
        protected virtual void Dispose(bool disposing)
        {
            // Only the first call proceeds, whether from Dispose or from the finalizer.
            if (Interlocked.Exchange(ref _disposeStarted, 1) != 0) return;
            _disposed = true;
            _isStopping = true;

            // From the finalizer only the flags are set. Managed members are not touched, because
            // they may already have been finalized.
            if (!disposing) return;
            if (disposing)
            {
                try
                {
                    // Stop all timers first
                    try
                    {
                        StopTryoutTimer();
                        _tryoutDispatcher?.Stop();
                        _tryoutDispatcher = null;
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error($"Error stopping tryout timer: {ex}");
                    }

                    // Stop and dispose background worker BEFORE unsubscribing events
                    try
                    {
                        var bgWorker = _bgWorkerMediaStream;
                        if (bgWorker != null && bgWorker.IsBusy)
                        {
                            bgWorker.CancelAsync();

                            // Wait up to 2 seconds for worker to finish
                            Task.Run(() =>
                            {
                                while (bgWorker.IsBusy)
                                {
                                    Thread.Sleep(50);
                                }
                            }).Wait(TimeSpan.FromSeconds(2));
                        }
                        _bgWorkerMediaStream?.Dispose();
                        _bgWorkerMediaStream = null;
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error($"Error stopping bgWorkerMediaStream: {ex}");
                    }

                    try
                    {
                        if (_backworkerOldRecordsCleaner?.IsBusy == true)
                        {
                            _backworkerOldRecordsCleaner.CancelAsync();
                        }
                        _backworkerOldRecordsCleaner?.Dispose();
                        _backworkerOldRecordsCleaner = null;
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error($"Error stopping backworkerOldRecordsCleaner: {ex}");
                    }

                    // Dispose media stream decoder
                    try
                    {
                        if (_mediaStreamDecoder != null)
                        {
                            _mediaStreamDecoder.ClearEventHadlers();
                            _mediaStreamDecoder.FrameReady -= MediaStreamDecoder_FrameReady;
                            _mediaStreamDecoder.ChangeTransportRequested -= MediaDecoder_ChangeTransportRequested;
                            _mediaStreamDecoder.Error -= MediaStreamDecoder_Error;
                            _mediaStreamDecoder.DestroyStreamDecoding("Dispose");
                            _mediaStreamDecoder = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error($"Error disposing mediaStreamDecoder: {ex}");
                    }

                    // Unsubscribe events THEN null them to prevent UI from accessing disposed objects
                    try
                    {
                        // The two internal handlers are unsubscribed before the event fields are
                        // nulled. No frame or first-frame callback reaches this engine after
                        // disposal.
                        ImageReady -= MediaEngine_ImageReady;
                        FirstFrameShown -= MediaEngine_FirstFrameShown;
                        Error = null;
                        ContoursAppeared = null;
                        VideoBroken = null;
                        VideoStarted = null;
                        ConnectionInProgress = null;
                        ImageSourceChanged = null;
                        RecordPathUnaccessable = null;
                        MotionDetected = null;
                        RecordShouldBeStopped = null;
                        FirstFrameShown = null;
                        ImageReady = null;
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error($"Error unsubscribing events: {ex}");
                    }

                    // Dispose graphics objects
                    try
                    {
                        _graphicContext?.Dispose();
                        _graphicContext = null;
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error($"Error disposing graphicContext: {ex}");
                    }

                    // Clear cached objects
                    try
                    {
                        _motionAreasListCached?.Clear();
                        _motionAreasListCached = null;

                        if (_regionsMotionDetectionCahced != null)
                        {
                            foreach (var region in _regionsMotionDetectionCahced)
                            {
                                region?.Dispose();
                            }
                            _regionsMotionDetectionCahced = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error($"Error clearing caches: {ex}");
                    }


                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error($"Critical error in Dispose: {ex}");
                }
            }

            // Dispose OpenCV objects (unmanaged resources)
            try
            {
                // Dispose waits for this semaphore before freeing the average frame, so a pass
                // that is still running never uses a disposed UMat. After 5 seconds the average is
                // left as it is.
                if (_semaphoreMotionDetection.Wait(TimeSpan.FromSeconds(5)))
                {
                    try
                    {
                        _umatAverageFrame?.Dispose();
                        _umatAverageFrame = null;

                    }
                    finally
                    {
                        _semaphoreMotionDetection.Release();
                    }
                }
                else
                {
                    Monitoring.Logger.Error("Timeout waiting for semaphore during disposal");
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error($"Error disposing matAverageFrame: {ex}");
            }
        }

        ~MediaEngine()
        {
            Dispose(false);
        }

        private void CheckDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(MediaEngine));
        }
        #endregion

        #region Public Properties

        public bool IsMediaFlowing
        {
            get
            {
                // The getter also needs the decoder active and a parent window. Since ParentWindow
                // is null off the UI thread, this reads false on other threads.
                return _isMediaFlowing &&
                       ParentWindow != null &&
                       _mediaStreamDecoder != null &&
                       _mediaStreamDecoder.IsStreamActive;
            }
            set
            {
                var wasMediaFlowing = _isMediaFlowing;
                _isMediaFlowing = value;
                // FirstFrameShown fires only on a false-to-true change, so setting true repeatedly
                // does not re-run the checks that save settings.
                if (_isMediaFlowing && wasMediaFlowing != _isMediaFlowing)
                {
                    if (FirstFrameShown != null)
                    {
                        FirstFrameShown(this, EventArgs.Empty);
                    }

                    _dateTimeFirstFrameShown = DateTime.Now;
                }
                else if (!_isMediaFlowing)
                {
                    // MaxValue keeps the 3-second notification gate in ProcessContours closed
                    // while media is not flowing.
                    _dateTimeFirstFrameShown = DateTime.MaxValue;
                }
            }
        }

        public DateTime DateTimeFirstFrameShown
        {
            get => _dateTimeFirstFrameShown;
        }


        public float SoundVolume
        {
            get
            {
                return _mediaStreamDecoder is RtspDecoder && ((RtspDecoder)_mediaStreamDecoder).PipedSound != null ?
                    ((RtspDecoder)_mediaStreamDecoder).PipedSound.Volume : float.MinValue;
            }
            set
            {
                if (_mediaStreamDecoder is RtspDecoder && _mediaStreamDecoder.PipedSound != null)
                    _mediaStreamDecoder.PipedSound.Volume = value;
            }
        }

        public PipedSoundPlayer SoundStreamPlayer
        {
            get
            {
                return _mediaStreamDecoder is RtspDecoder ?
                    ((RtspDecoder)_mediaStreamDecoder).PipedSound : null;
            }
        }

        public VideoRecorder VideoRecorder
        {
            get { return _mediaStreamDecoder != null && _mediaStreamDecoder.PipedFrames != null ? _mediaStreamDecoder.PipedFrames.VideoRecorder : null; }
        }

        public PipedFramesHandler MjpegHandler
        {
            get { return _mediaStreamDecoder != null ? _mediaStreamDecoder.PipedFrames : null; }
        }

        public MainWindow ParentWindow
        {
            get
            {
                var app = Application.Current;
                if (app == null) return null;
                // Returns null on any thread other than the UI thread. Every caller off the
                // dispatcher therefore sees no parent window, and the code guarded by a
                // ParentWindow check does not run there.
                if (app.Dispatcher != null && !app.Dispatcher.CheckAccess()) return null;
                return app.MainWindow as MainWindow;
            }
        }

        public IpCameraViewer.Tools.Static.Const.QualityMode QualityMode { get; set; }
        public DispatcherPriority MediaShownPriority
        {
            get
            {
                // Quality mode maps to dispatcher priority: BestQuality → Normal, Speed → Render,
                // Performance → Loaded, anything else → Send. The two lower priorities let frames
                // give way to input and layout.
                if (QualityMode == IpCameraViewer.Tools.Static.Const.QualityMode.BestQuality)
                {
                    return DispatcherPriority.Normal;
                }
                else if (QualityMode == IpCameraViewer.Tools.Static.Const.QualityMode.Speed)
                {
                    return DispatcherPriority.Render;
                }
                else if (QualityMode == IpCameraViewer.Tools.Static.Const.QualityMode.Performance)
                {
                    return DispatcherPriority.Loaded;
                }
                else return DispatcherPriority.Send;
            }
        }
        public string RemoteReceiverUrl { get; set; }
        public StreamMetaInfo StreamMetaData { get; set; }

        #endregion
        #region motion detection

        /// <summary>
        /// Checks for motion detection in the new frame
        /// </summary>
        /// <param name="currentBitmap">Current frame to analyze for motion detection</param>
        /// <remarks>
        /// This method uses the SemaphoreSlim to ensure that only one thread can access the 
        /// background ImageProcessing at a time.
        /// </remarks>
        private async Task CheckMotionDetectionAsync(Bitmap currentBitmap)
        {
            if (currentBitmap == null || _disposed || _isStopping || currentBitmap.Width == 0 || currentBitmap.Height == 0)
                return;

            // A zero timeout makes this a try-acquire. If another pass holds the semaphore, the
            // frame is dropped.
            if (!await _semaphoreMotionDetection.WaitAsync(0)) // Non-blocking check
            {
                return; // Skip this frame if another is being processed
            }

            try
            {
                if (IsMotionDetectionEnabled || IsShowContours)
                {
                    await ProcessFrameForMotionDetection(currentBitmap);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error($"Error in CheckMotionDetection: {ex}");
            }
            finally
            {
                _semaphoreMotionDetection.Release();
            }
        }

        private async Task ProcessFrameForMotionDetection(Bitmap currentBitmap)
        {
            if (currentBitmap == null)
            {
                CheckMotionRecordingStopCondition(false);
                return;
            }

            // Copies the pixels into a bitmap that owns its memory. The source bitmap wraps a
            // pinned buffer that is released as soon as the pass returns.
            using (var safeBitmap = new Bitmap(currentBitmap.Width, currentBitmap.Height, currentBitmap.PixelFormat))
            {
                // Copy the pixel data to our safe bitmap
                using (var g = Graphics.FromImage(safeBitmap))
                {
                    g.DrawImage(currentBitmap, 0, 0, currentBitmap.Width, currentBitmap.Height);
                }

                // Check again after the copy operation - a stop might have been requested
                if (_disposed || _isStopping)
                {
                    CheckMotionRecordingStopCondition(false);
                    return;
                }

                using (var currentFrame = BitmapToMatManual(safeBitmap))
                {
                    if (currentFrame == null || currentFrame.IsEmpty)
                    {
                        CheckMotionRecordingStopCondition(false);
                        Monitoring.Logger.Error("Failed to convert Bitmap to Mat");
                        return;
                    }

                    // The first frame only seeds the background and returns without detection,
                    // because there is nothing yet to compare it with.
                    if (_umatAverageFrame == null || _umatAverageFrame.IsEmpty)
                    {
                        await InitializeAverageFrameAsync(currentFrame);
                        return;
                    }

                    await ProcessFrameWithMotionDetection(currentFrame, safeBitmap);
                }
            }
        }

        /// <summary>
        /// Converts a System.Drawing.Bitmap to an Emgu.CV.Mat manually - memory-safe version
        /// </summary>
        /// <param name="bitmap">Source bitmap to convert - now using a safe copy</param>
        /// <returns>Converted Mat</returns>
        private Mat BitmapToMatManual(Bitmap bitmap)
        {
            BitmapData bmpData = null;
            try
            {
                bmpData = bitmap.LockBits(
                    new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    ImageLockMode.ReadOnly,
                    bitmap.PixelFormat);

                // The Mat wraps the locked bits without copying them. The clone has to be taken
                // before UnlockBits in the finally block makes Scan0 invalid.
                using (var mat = new Mat(bitmap.Height, bitmap.Width, DepthType.Cv8U,
                    GetChannelsFromPixelFormat(bitmap.PixelFormat), bmpData.Scan0, bmpData.Stride))
                {
                    return mat.Clone(); // Make a deep copy to avoid unmanaged memory issues
                }
            }
            finally
            {
                if (bmpData != null)
                {
                    bitmap.UnlockBits(bmpData);
                }
            }
        }

        private int GetChannelsFromPixelFormat(System.Drawing.Imaging.PixelFormat pixelFormat)
        {
            switch (pixelFormat)
            {
                case PixelFormat.Format8bppIndexed:
                    return 1; // Grayscale
                case PixelFormat.Format24bppRgb:
                    // Format24bppRgb is stored as B,G,R in memory, which matches the Bgr2Gray
                    // conversions used on 3-channel Mats.
                    return 3; // BGR (but ordered as BGR in memory)
                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppPArgb:
                case PixelFormat.Format32bppArgb:
                    return 4; // BGRA
                default:
                    // Unknown formats are treated as 3 channels. The Mat then uses the bitmap
                    // stride with 3 channels per pixel.
                    return 3; // Default assumption
            }
        }

        private Task InitializeAverageFrameAsync(Mat currentFrame)
        {
            return Task.Run(() =>
            {
                InitializeAverageFrame(currentFrame);
            });
        }

        private void InitializeAverageFrame(Mat currentFrame)
        {
            try
            {
                _umatAverageFrame?.Dispose();

                using (Mat grayFrame = new Mat()) // Dispose grayscale frame
                {
                    using (Mat grayFrameFloat = new Mat()) // Dispose float frame
                    {
                        // Convert current frame to grayscale
                        if (currentFrame.NumberOfChannels == 3)
                        {
                            CvInvoke.CvtColor(currentFrame, grayFrame, ColorConversion.Bgr2Gray);
                        }
                        else if (currentFrame.NumberOfChannels == 1)
                        {
                            currentFrame.CopyTo(grayFrame);
                        }
                        else
                        {
                            // Handle 4+ channel formats
                            using (Mat tempColor = new Mat())
                            {
                                if (currentFrame.NumberOfChannels == 4)
                                {
                                    CvInvoke.CvtColor(currentFrame, tempColor, ColorConversion.Bgra2Gray);
                                }
                                else
                                {
                                    currentFrame.CopyTo(tempColor);
                                    if (tempColor.NumberOfChannels != 1)
                                    {
                                        CvInvoke.CvtColor(tempColor, tempColor, ColorConversion.Bgr2Gray);
                                    }
                                }
                                tempColor.CopyTo(grayFrame);
                            }
                        }

                        // Convert to float32 format for proper accumulation
                        grayFrame.ConvertTo(grayFrameFloat, DepthType.Cv32F);
                        // The same 21x21 blur with sigma 1.5 is applied to every compared frame. A
                        // different value here would show up as motion across the whole frame.
                        CvInvoke.GaussianBlur(grayFrameFloat, grayFrameFloat, new Size(21, 21), 1.5);

                        // Initialize the average frame
                        _umatAverageFrame = new UMat();
                        grayFrameFloat.CopyTo(_umatAverageFrame); // Copy to avoid memory issues
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error($"Error in InitializeAverageFrame: {ex}");

                // Backup initialization if main approach fails
                try
                {
                    _umatAverageFrame?.Dispose();
                    // The fallback skips the blur, so the first comparisons after it may show
                    // differences everywhere until the average settles.
                    _umatAverageFrame = new UMat();

                    using (Mat tempGray = new Mat())
                    {
                        if (currentFrame.NumberOfChannels == 3)
                            CvInvoke.CvtColor(currentFrame, tempGray, ColorConversion.Bgr2Gray);
                        else
                            currentFrame.CopyTo(tempGray);

                        // Direct simple conversion
                        tempGray.ConvertTo(_umatAverageFrame, DepthType.Cv32F);
                    }
                }
                catch (Exception fallbackEx)
                {
                    Monitoring.Logger.Error($"Backup initialization failed: {fallbackEx}");
                }
            }
        }

        private async Task ProcessFrameWithMotionDetection(Mat currentFrame, Bitmap currentBitmap)
        {
            bool isMotionDetected = false;
            try
            {
                using (Mat grayFrame = new Mat()) // Dispose grayscale frame
                using (UMat grayFrameFloat = new UMat()) // Convert to F32 format
                using (UMat diff = new UMat()) // Dispose difference UMat
                using (UMat threshold = new UMat()) // Dispose threshold UMat
                using (UMat dilated = new UMat()) // Dispose dilated UMat
                using (UMat threshold8U = new UMat())
                    try
                    {
                        // Convert current frame to grayscale
                        if (currentFrame.NumberOfChannels == 3)
                            CvInvoke.CvtColor(currentFrame, grayFrame, ColorConversion.Bgr2Gray);
                        else
                            currentFrame.CopyTo(grayFrame);

                        // Convert to Float32 format for proper operations
                        grayFrame.ConvertTo(grayFrameFloat, DepthType.Cv32F);
                        CvInvoke.GaussianBlur(grayFrameFloat, grayFrameFloat, new Size(21, 21), 1.5);

                        // Handle average frame scaling if needed
                        if (!_umatAverageFrame.Size.Equals(grayFrameFloat.Size))
                        {
                            using (UMat resizedAverage = new UMat())
                            {
                                CvInvoke.Resize(_umatAverageFrame, resizedAverage, grayFrameFloat.Size);
                                _umatAverageFrame.Dispose();
                                _umatAverageFrame = resizedAverage.Clone();
                            }
                        }

                        // Calculate the difference between current frame and average - SAFE in try-catch
                        CvInvoke.AbsDiff(_umatAverageFrame, grayFrameFloat, diff);

                        // Use appropriate threshold for Float32 difference
                        CvInvoke.Threshold(diff, threshold, 25, 255, ThresholdType.Binary);
                        threshold.ConvertTo(threshold8U, DepthType.Cv8U);


                        // Dilate the thresholded image
                        using (Mat element = CvInvoke.GetStructuringElement(ElementShape.Rectangle,
                               new Size(15, 15), new Point(-1, -1)))
                        {
                            // A 15x15 rectangle applied twice merges nearby changed pixels into
                            // one blob, so a single moving object gives a few large contours
                            // rather than many small ones.
                            CvInvoke.Dilate(threshold8U, dilated, element, new Point(-1, -1), 2,
                                          BorderType.Reflect101, new MCvScalar(0));
                        } // Clean up element immediately

                        using (VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint())
                        using (Mat hierarchy = new Mat()) // Need this for FindContours output
                        {
                            CvInvoke.FindContours(dilated,
                                      contours,
                                      hierarchy,
                                      RetrType.External,
                                      ChainApproxMethod.ChainApproxSimple);

                            if (contours.Size > 0)
                            {
                                isMotionDetected = await ProcessContours(contours, currentBitmap);
                            }
                            else
                            {
                                // No contours means no motion. The display is cleared and the
                                // motion run restarts.
                                ClearContours();
                                _dateTimeMotionDetected = null;
                            }
                            try
                            {
                                // Running average with weight 0.05: avg = 0.95*avg + 0.05*frame. A
                                // scene change fades into the background over roughly 20 checks.
                                CvInvoke.AccumulateWeighted(grayFrameFloat, _umatAverageFrame, 0.05);
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Logger.Error($"Error updating average frame: {ex}");
                                // If accumulation fails, simply replace the average frame
                                grayFrameFloat.CopyTo(_umatAverageFrame);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error($"Error in ProcessFrameWithMotionDetection: {ex}");
                    }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
            finally
            {
                // Runs on every path, including errors, so the auto-stop timeout is still checked
                // when detection fails.
                CheckMotionRecordingStopCondition(isMotionDetected);
            }
        }

        /// <summary>
        /// Processes detected motion contours to determine if they represent significant motion
        /// </summary>
        /// <param name="contours">Vector of contours representing detected motion areas</param>
        /// <param name="currentBitmap">Current frame used for size calculations and event snapshots</param>
        /// <returns>True if significant motion was detected, false otherwise</returns>
        /// <remarks>
        /// This method analyzes each motion contour to determine if it represents
        /// significant motion that should be recorded. It filters out small motion areas
        /// and applies user-defined motion detection zones if configured.
        /// </remarks>
        private async Task<bool> ProcessContours(VectorOfVectorOfPoint contours, Bitmap currentBitmap)
        {
            bool isMotionDetected = false;
            var sensitivity = _cameraProperties.RecordingMotionSensitivity;
            if (IsTempSensitivity) sensitivity = TempSensitivity;
            var motionAreasList = _cameraProperties.MotionAreasList;
            var motionCanvasSize = _cameraProperties.MotionCanvasSize;

            if (IsTempMotionAreas)
            {
                motionAreasList = TempMotionAreasList;
                motionCanvasSize = TempMotionCanvasSize;
            }

            var significantContours = new List<Point[]>();
            var allContoursInfo = new List<ContourInfo>(); // For contour display
            // The frame size is passed first and the motion canvas size second, so contour points
            // are scaled up into canvas coordinates before they are tested against the polygons.
            var multiplier = GetOriginalSizeMultiplier(new System.Windows.Size(currentBitmap.Width, currentBitmap.Height), motionCanvasSize);

            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                for (int i = 0; i < contours.Size; i++)
                {
                    try
                    {
                        using (VectorOfPoint contour = contours[i])
                        {
                            // Calculate bounding rectangle for motion area size checking
                            var rect = CvInvoke.BoundingRectangle(contour);
                            bool motionDetected = false;

                            // Check if contour meets motion sensitivity threshold (size relative to frame)
                            var sizeThreshold = _umatAverageFrame != null &&
                                _umatAverageFrame.Size.Width > 0 &&
                                _umatAverageFrame.Size.Height > 0 &&
                                ((float)rect.Width / (float)_umatAverageFrame.Size.Width >= sensitivity ||
                                 (float)rect.Height / (float)_umatAverageFrame.Size.Height >= sensitivity);

                            // Convert contour points for display/recording
                            var points = new Point[contour.Size];
                            for (int p = 0; p < contour.Size; p++)
                                points[p] = new Point(contour[p].X, contour[p].Y);

                            if (sizeThreshold)
                            {
                                // Check for motion area matching
                                // Adopt contour to original resolution for proper motion area matching.
                                bool inMotionRegion = motionAreasList.Count == 0 || await IsInMotionRegion(
                            contour, motionAreasList, multiplier, graphics);

                                if (inMotionRegion)
                                {
                                    isMotionDetected = true;
                                    motionDetected = true;
                                    significantContours.Add(points);

                                    // Marks when the current continuous run of motion began. It is
                                    // cleared whenever a pass finds nothing, so
                                    // MotionLastingThreshold is measured from the first frame of
                                    // an unbroken run.
                                    if (_dateTimeMotionDetected == null)
                                        _dateTimeMotionDetected = DateTime.Now;
                                }
                            }

                            // Always collect contour info for display
                            var contourInfo = new ContourInfo
                            {
                                DrawingPolygon = points,
                                IsMotionDetected = motionDetected
                            };
                            allContoursInfo.Add(contourInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error($"Error processing contour {i}: {ex}");
                    }
                }
            }

            // Reset first motion detection time if no motion found
            if (!isMotionDetected)
                _dateTimeMotionDetected = null;

            // Handle UI notifications
            if (Application.Current != null && (DateTime.Now - DateTimeFirstFrameShown).TotalSeconds >= 3)
            {
                Bitmap frameCopy = null;
                BitmapSource frameCopySource = null;

                // Create frame copy for motion detection if needed
                if (isMotionDetected && MotionDetected != null &&
                    _dateTimeMotionDetected.HasValue &&
                    (DateTime.Now - _dateTimeMotionDetected.Value).TotalSeconds >= _cameraProperties.MotionLastingThreshold)
                {
                    // Create an actual copy of the frame
                    frameCopy = new Bitmap(currentBitmap.Width, currentBitmap.Height, currentBitmap.PixelFormat);
                    using (var g = Graphics.FromImage(frameCopy))
                    {
                        g.DrawImage(currentBitmap, 0, 0, currentBitmap.Width, currentBitmap.Height);
                    }

                    frameCopySource = MediaUtils.BitmapToBitmapSource(currentBitmap);
                    // Frozen so the BitmapSource created on this worker thread can be used on the
                    // UI thread.
                    frameCopySource.Freeze();
                }

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (frameCopy != null)
                        {
                            MotionDetected(this,
                                new MotionDetectedEventArgs(frameCopy, frameCopySource, significantContours));
                        }

                        // Always update contours for display
                        if (IsShowContours && ContoursAppeared != null)
                        {
                            ContoursAppeared(this, new MotionContoursEventArgs(allContoursInfo));
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error(ex);
                    }
                }));
            }

            return isMotionDetected;
        }

        /// <summary>
        /// Clears contour information for display purposes
        /// </summary>
        /// <remarks>
        /// This method is called when no motion is detected to clear any previously
        /// displayed motion area rectangles from the UI. Dispatches to UI thread safely.
        /// </remarks>
        private void ClearContours()
        {
            if (IsShowContours && ContoursAppeared != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsShowContours && ContoursAppeared != null)
                    {
                        ContoursAppeared(this, new MotionContoursEventArgs(new List<ContourInfo>()));
                    }
                }));
            }
        }

        /// <summary>
        /// Checks motion detection state and triggers recording stop if conditions are met
        /// </summary>
        /// <param name="isMotionDetected">Whether current frame detected motion</param>
        /// <remarks>
        /// This method evaluates whether to automatically stop motion-triggered recording by:
        /// - Updating recording timeout when motion is detected
        /// - Checking if the recording timeout has been exceeded without new motion
        /// - Forcing the recording stop when conditions are met
        /// - Handling exceptions gracefully to maintain stream stability
        ///
        /// It implements the recording timeout feature where recordings stop after a specified
        /// duration of no motion, even in motion detection mode.
        /// </remarks>
        private void CheckMotionRecordingStopCondition(bool isMotionDetected)
        {
            try
            {
                if (isMotionDetected && VideoRecorder != null)
                {
                    SetTimeToStopMotionDetectedRecord(_cameraProperties.RecordingMotionDuration);
                }

                // A forced stop happens only once the stop time has passed and recording is both
                // switched on and actually writing.
                if (VideoRecorder?.TimeToStopMotionDetectedRecord != null &&
                    DateTime.Now > VideoRecorder.TimeToStopMotionDetectedRecord && IsVideoRecordOn &&
                    VideoRecorder.IsVideoRecorded)
                {
                    StopRecordingForced();
                    RecordingStopped?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Forces the cessation of recording due to time limit or motion timeout
        /// </summary>
        /// <remarks>
        /// This method triggers the RecordShouldBeStopped event when motion detection
        /// timeout occurs or maximum recording time is reached. If the event has no subscribers,
        /// falls back to direct recording finish to prevent indefinite recording.
        /// </remarks>
        private void StopRecordingForced()
        {
            try
            {
                // The subscriber decides how to stop. Without one, the recording is finished here
                // directly and cleanup is not awaited.
                if (RecordShouldBeStopped != null)
                {
                    RecordShouldBeStopped(VideoRecorder, EventArgs.Empty);
                }
                else
                {
                    Monitoring.Logger.Error("RecordShouldBeStopped event has no subscribers");
                    Monitoring.Logger.DebugOut("FINISH RECORDING[4]: MediaEngine.StopRecordingForced(): " + DateTime.Now.ToLongTimeString());
                    var videoRecorder = VideoRecorder;
                    FinishRecordingAsync(videoRecorder);
                    RemoveOldRecordsAsync();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        #region Contour and Motion Region Processing

        /// <summary>
        /// Checks if a contour intersects with user-defined motion detection zones
        /// </summary>
        /// <param name="contourToCheck">The detected motion contour to evaluate</param>
        /// <param name="motionAreasList">List of user-defined motion detection zone polygons</param>
        /// <param name="multiplier">Scaling factor for mapping contour coordinates to original recording size</param>
        /// <param name="graphics">Graphics context used for region emptiness checks</param>
        /// <returns>True if the contour intersects with any defined motion area, false otherwise</returns>
        /// <remarks>
        /// This method:
        /// - Scales the detected contour to match the original recording resolution if needed
        /// - Compares the scaled contour against each defined motion zone
        /// - Returns true if any intersection is found, indicating significant motion in a prioritized area
        /// - Used to filter out motion from areas the user wants to ignore (e.g., trees, shadows)
        /// - Coordinates are mapped using multiplier to maintain alignment between detection and recording
        /// </remarks>
        private Task<bool> IsInMotionRegion(VectorOfPoint contourToCheck, IList<System.Windows.Shapes.Polygon> motionAreasList, double multiplier, Graphics graphics)
        {
            if (motionAreasList == null || motionAreasList.Count == 0)
                return Task.FromResult(true); // No motion areas defined, all motion is valid

            try
            {
                return Task.Run(() =>
                {
                    using (GraphicsPath gp = new GraphicsPath())
                    using (Region contourRegion = new Region())
                    {
                        // Convert contour points to drawing points and create region
                        Point[] points = new Point[contourToCheck.Size];
                        for (int i = 0; i < contourToCheck.Size; i++)
                        {
                            // Contour points are scaled into canvas space to match the polygons,
                            // then truncated. Example: (100, 50) with a multiplier of 2.2222 gives
                            // (222, 111).
                            points[i] = new Point((int)(contourToCheck[i].X * multiplier),
                                                 (int)(contourToCheck[i].Y * multiplier));
                        }

                        gp.AddPolygon(points);
                        contourRegion.MakeEmpty();
                        contourRegion.Union(gp);

                        // Check intersection with each motion area
                        Region[] cachedRegions = GetMotionAreas(motionAreasList);
                        foreach (var motionRegion in cachedRegions)
                        {
                            // A clone is intersected each time because Intersect changes the
                            // region, and the cached region must stay unchanged for later
                            // contours.
                            using (Region testRegion = motionRegion.Clone())
                            {
                                testRegion.Intersect(contourRegion);
                                // The first overlap with any area is enough; the remaining areas
                                // are not tested.
                                if (!testRegion.IsEmpty(graphics))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    return false;
                });
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
                return Task.FromResult(false); // Conservative - no motion if error
            }
        }

        private Region[] GetMotionAreas(IList<System.Windows.Shapes.Polygon> motionAreasList)
        {
            // The regions are rebuilt only when a different list object is passed. Changes made
            // inside the same list instance are not picked up.
            if (_regionsMotionDetectionCahced == null ||
                !ReferenceEquals(motionAreasList, _motionAreasListCached))
            {
                Point[][] snapshot = null;
                int count = 0;

                // Single dispatcher roundtrip - copy Polygon data
                Application.Current.Dispatcher.Invoke(() =>
                {
                    count = motionAreasList.Count;
                    snapshot = new Point[count][];
                    for (int i = 0; i < count; i++)
                    {
                        var polygon = motionAreasList[i];
                        var points = new Point[polygon.Points.Count];
                        for (int p = 0; p < polygon.Points.Count; p++)
                        {
                            var pt = polygon.Points[p];
                            points[p] = new Point((int)pt.X, (int)pt.Y);
                        }
                        snapshot[i] = points;
                    }
                }, DispatcherPriority.Background);

                // Outside dispatcher - build Region objects (no UI access)
                var regions = new Region[count];
                for (int i = 0; i < count; i++)
                {
                    var gp = new GraphicsPath();
                    gp.AddPolygon(snapshot[i]);
                    regions[i] = new Region(gp);
                }

                _regionsMotionDetectionCahced = regions;
                _motionAreasListCached = motionAreasList;
            }

            return _regionsMotionDetectionCahced;
        }

        #endregion

        #endregion
    }
}
