using AudioProcessor;
using FFmpeg.AutoGen;
using FFmpegProcessor;
using IpCameraViewer.Tools.Static;
using Monitoring;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace MediaStreamProcessor
{
    /// <summary>
    /// Base of the decoders that run ffmpeg. A subclass builds the argument line; this class runs
    /// ffmpeg into the pipes, watches that frames keep coming and keeps one decoder per camera
    /// and source.
    /// </summary>
    public abstract class MediaStreamDecoder
    {
        private static readonly Dictionary<string, MediaStreamDecoder> _cachedDecoders = new Dictionary<string, MediaStreamDecoder>();

        protected long _cameraId;
        protected string _path;
        protected string _username;
        protected string _password;
        protected string _profileName;
        protected string _streamToCloudUrl;
        protected string _remoteReceiverUrl;
        protected double _forcedRestartIntervalMinutes;

        private Process _process;
        private Timer _healthTimer;
        private DateTime _startTime;

        public event EventHandler<Utils.FrameReceivedEventArgs> FrameReady;
        public event EventHandler ChangeTransportRequested;
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// ffmpeg's arguments for reading the source and writing into the pipes.
        /// </summary>
        protected abstract string CreateConnectionString(string streamPath);

        #region Cache

        /// <summary>
        /// Camera id and source without its login, so that the source with credentials and the
        /// plain one find the same decoder.
        /// </summary>
        protected static string GetCacheKey(long cameraId, string path)
        {
            return cameraId + "|" + (IpCameraViewer.Tools.MediaUtils.RemoveUrlCredentials(path) ?? path);
        }

        protected static MediaStreamDecoder GetCachedDecoder(string key)
        {
            lock (_cachedDecoders)
            {
                return _cachedDecoders.TryGetValue(key, out var decoder) ? decoder : null;
            }
        }

        public static MediaStreamDecoder GetCachedDecoder(long cameraId, string path)
        {
            return GetCachedDecoder(GetCacheKey(cameraId, path));
        }

        protected static void AddDecoderToCache(MediaStreamDecoder decoder)
        {
            lock (_cachedDecoders)
            {
                _cachedDecoders[GetCacheKey(decoder._cameraId, decoder._path)] = decoder;
            }
        }

        /// <summary>
        /// Stops and forgets every cached decoder, or only the camera's when an id is given, so
        /// that the next request makes a new one.
        /// </summary>
        public static void DestroyCachedDecoders(long? cameraId = null)
        {
            List<MediaStreamDecoder> decoders;
            lock (_cachedDecoders)
            {
                decoders = _cachedDecoders.Values.Where(d => cameraId == null || d._cameraId == cameraId).ToList();
                foreach (var decoder in decoders)
                {
                    _cachedDecoders.Remove(GetCacheKey(decoder._cameraId, decoder._path));
                }
            }

            foreach (var decoder in decoders)
            {
                decoder._healthTimer?.Dispose();
                decoder.DestroyStreamDecoding("DestroyCachedDecoders");
            }
        }

        #endregion

        /// <summary>
        /// Takes the viewing values from the row of Constants.VIEWING_QUALITY_PARAMS for the
        /// level, and the recording qscale from the bit rate. The recording frame rate applies
        /// when the archive file is encoded (Utils.EncodeVideo).
        /// </summary>
        public void SetQualityParams(int recordingFrameRate, int recordingBitRate, int viewingQualityLevel)
        {
            var table = Constants.VIEWING_QUALITY_PARAMS;
            int level = Math.Clamp(viewingQualityLevel, 0, table.GetLength(0) - 1);
            ViewingResolutionRatio = table[level, 0];
            ViewingFps = (int)table[level, 1];
            ViewingQscale = (int)table[level, 2];
            PlayingAudioQscale = (int)table[level, 3];
            FrameShownMinimumDelay = (int)table[level, 4];
            RecordingQscale = recordingBitRate >= Constants.RECORDING_BITRATE_HIGH ? 3 :
                              recordingBitRate <= Constants.RECORDING_BITRATE_LOW ? 10 :
                              recordingBitRate >= Constants.RECORDING_BITRATE_DEFAULT ? 5 : 7;
        }

        public void SetPipes(PipedFramesHandler pipedFrames, PipedSoundPlayer pipedSound)
        {
            PipedFrames = pipedFrames;
            PipedSound = pipedSound;
        }

        /// <summary>
        /// Starts ffmpeg with the subclass's arguments; it writes into the pipes set by SetPipes.
        /// </summary>
        public void ParseStream()
        {
            KillProcess();

            if (IsSoundEnabled && !IsSoundCheckedByFFmpeg)
            {
                // Once per decoder: ffmpeg's mp3 output fails the whole run on a source without
                // sound, so ffprobe first checks that the sound is there.
                using (var checker = new FFprobeChecker())
                {
                    int found = checker.CheckMediaExists(MediaUrl);
                    IsSoundCheckedByFFmpeg = found == FFprobeChecker.RTSP_VIDEO_SOUND || found == FFprobeChecker.RTSP_VIDEO_WITHOUT_SOUND;
                    IsSoundEnabled = found != FFprobeChecker.RTSP_VIDEO_WITHOUT_SOUND;
                    IsUdpOnlyTransport |= IsSoundCheckedByFFmpeg && checker.IsUdpDetected;
                }
            }

            PipedFrames.FrameReceived += PipedFrames_FrameReceived;
            PipedFrames.ChangeTransportRequested += PipedFrames_ChangeTransportRequested;
            PipedFrames.Error += PipedFrames_Error;

            var process = new Process
            {
                StartInfo = new ProcessStartInfo(Constants.FFMPEG_CONNECTOR_PATH, CreateConnectionString(MediaUrl))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };
            process.Exited += Process_Exited;
            _process = process;
            _startTime = DateTime.Now;
            process.Start();

            IsStreamActive = true;
            PipedFrames.IsStreamActive = true;
            EnsureHealthDispatcher();
        }

        /// <summary>
        /// Once a second: with no frame for three network timeouts, or at the forced restart
        /// interval, the decoding ends and Error asks the owner to start it again.
        /// </summary>
        public void EnsureHealthDispatcher()
        {
            if (_healthTimer == null)
                _healthTimer = new Timer(CheckHealth, null, 1000, 1000);
        }

        private void CheckHealth(object state)
        {
            var pipedFrames = PipedFrames;
            if (!IsStreamActive || pipedFrames == null)
                return;

            var lastFrame = pipedFrames.LastTimeFrameChanged > _startTime ? pipedFrames.LastTimeFrameChanged : _startTime;
            if ((DateTime.Now - lastFrame).TotalMilliseconds > 3 * Utils.NetConnectionTimeout)
                Fail(new TimeoutException("No frames since " + lastFrame));
            else if (_forcedRestartIntervalMinutes > 0 && (DateTime.Now - _startTime).TotalMinutes >= _forcedRestartIntervalMinutes)
                Fail(new TimeoutException("Forced restart after " + _forcedRestartIntervalMinutes + " min"));
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            if (sender == _process && IsStreamActive)
                Fail(new Exception("ffmpeg exited with code " + ((Process)sender).ExitCode));
        }

        private void Fail(Exception error)
        {
            DestroyStreamDecoding(error.Message);
            Error?.Invoke(this, new ErrorEventArgs(error));
        }

        /// <summary>
        /// Stops ffmpeg and destroys the pipes; ParseStream with new pipes starts again.
        /// </summary>
        public void DestroyStreamDecoding(string reason)
        {
            Logger.DebugOut("DestroyStreamDecoding: " + reason);
            IsStreamActive = false;
            KillProcess();

            var pipedFrames = PipedFrames;
            if (pipedFrames != null)
            {
                pipedFrames.IsStreamActive = false;
                pipedFrames.Destroy();
            }
            PipedSound?.Destroy();
        }

        private void KillProcess()
        {
            var process = _process;
            _process = null;
            if (process == null)
                return;

            try
            {
                if (!process.HasExited)
                    process.Kill();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            process.Dispose();
        }

        public void ClearEventHadlers()
        {
            FrameReady = null;
            ChangeTransportRequested = null;
            Error = null;
        }

        private void PipedFrames_FrameReceived(object sender, Utils.FrameReceivedEventArgs e)
        {
            CurrentFrame = e.AVFrame;
            ((PipedFramesHandler)sender).LastTimeFrameChanged = DateTime.Now;
            FrameReady?.Invoke(this, e);
        }

        private void PipedFrames_ChangeTransportRequested(object sender, EventArgs e)
        {
            ChangeTransportRequested?.Invoke(this, e);
        }

        private void PipedFrames_Error(object sender, ErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        #region Properties

        public bool IsUdpOnlyTransport { get; protected set; }
        public bool IsSoundEnabled { get; protected set; }
        public bool IsVideoConversionEnabled { get; protected set; }
        public bool IsFisheye { get; protected set; }
        public bool IsPaidMode { get; protected set; }
        public bool IsRemoteViewBlocked { get; set; }

        /// <summary>
        /// True once ffprobe has checked the sound; IsSoundEnabled then tells what it found.
        /// </summary>
        public bool IsSoundCheckedByFFmpeg { get; private set; }
        public bool IsStreamActive { get; private set; }
        public string MediaUrl => _path;

        public int ViewingQscale { get; private set; }
        public int ViewingFps { get; private set; }
        public float ViewingResolutionRatio { get; private set; } = 1;
        public int PlayingAudioQscale { get; private set; }
        public int RecordingQscale { get; private set; }
        public int FrameShownMinimumDelay { get; private set; } = 100;

        public PipedFramesHandler PipedFrames { get; private set; }
        public PipedSoundPlayer PipedSound { get; private set; }

        /// <summary>
        /// The last frame shown, in RGB24.
        /// </summary>
        public AVFrame CurrentFrame { get; private set; }

        #endregion
    }
}
