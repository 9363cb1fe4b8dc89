/*
 * A WPF tile that shows one camera's live picture, status badges and buttons, and starts and stops
 * that camera's recording. On Loaded it builds a MediaEngine and wires its events. After a
 * per-tile delay it takes a slot in a four-way static semaphore and starts the stream; Unloaded
 * sets _isLeaving, detaches the engine and stops any recording. Decoded RGB24 frames arrive
 * through OnImageReady, where they are throttled, copied and drawn on the dispatcher into a reused
 * WriteableBitmap, with at most one such update pending. Recording starts from scheduler events,
 * motion events or callers of StartRecordingAsync, and StopRecordingAsync reads the visible
 * recording badges to decide whether a stop is due.
 */
using FFmpeg.AutoGen;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using Monitoring;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IpCameraViewer.Control
{
    public partial class TileControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so it is shared by every tile in the process: at most four tiles run
        /// InitMediaStream at the same time, and a fifth waits in InitAndStartMediaStreamAsync
        /// until one of them releases its slot.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _connectionSemaphore =
        new System.Threading.SemaphoreSlim(4);

        /// <summary>
        /// Plain delegate fields rather than events, so the host assigns or combines them directly.
        /// The click handlers raise them with this tile as sender, but ImageChanged is always
        /// raised with a null sender.
        /// </summary>
        public EventHandler TileClicked;
        public EventHandler ViewClicked;
        public EventHandler RecordingsClicked;
        public EventHandler EditClicked;
        public EventHandler RemoveClicked;
        public EventHandler ImageChanged;
        public EventHandler<MotionDetectedEventArgs> MotionDetected;
        public EventHandler FirstFrameShown;
        public EventHandler RemoteAccessNeeded;

        /// <summary>
        /// Set true in CameraTile_Unloaded and false again in Tile_Loaded. Async continuations and
        /// dispatcher callbacks check it so they do no stream, bitmap or recording work once the
        /// tile has left the tree.
        /// </summary>
        private bool _isLeaving;

        private CameraProperties _cameraProperties;
        private bool _isNew;
        private int _orderNum;
        private double _tileWidth;
        private double _tileHeight;
        private Thickness _tileMargin;
        private string _cameraName;
        private Const.UIMode _modeUI;
        private bool _isUserMode;
        private bool _isViewOnly;
        private bool _isVideoRecordOn;
        private bool _isImagePaddingAllowed;
        private MediaEngine _mediaEngine;
        private DoubleAnimation _animationTitleFontSize => (DoubleAnimation)Resources["TitleFontSizeAnimation"];
        private CameraScheduler _cameraScheduler;

        private Storyboard _storyboardMotionDetectedAnimation;
        private WriteableBitmap _writeableBitmap;
        private byte[] _frameBuffer;
        private int _frameWidth;
        private int _frameHeight;
        private int _frameStride;
        /// <summary>
        /// A 0/1 flag changed only through Interlocked. It is 1 from the moment a frame is queued
        /// to the dispatcher until that callback's finally, so frames that arrive meanwhile are
        /// dropped rather than queued.
        /// </summary>
        private int _bitmapUpdateQueued;
        private readonly SemaphoreSlim _bitmapLock = new SemaphoreSlim(1, 1);
        private DateTime _lastAccessViolation = DateTime.MinValue;
        private int _consecutiveAccessViolations = 0;
        /// <summary>
        /// Starts at MinValue so the first frame always passes the throttle in OnImageReady; it is
        /// set when a frame is queued, not when it is drawn.
        /// </summary>
        private DateTime _lastTimeFrameUpdate = DateTime.MinValue;

        private MainWindow _parentWindow;
        /// <summary>
        /// Makes the thumbnail file be written at most once per control instance, at the first
        /// switch to live video in ShowVideoStarted.
        /// </summary>
        private bool _isThumbSaved;

        public TileControl(CameraProperties cameraProperties, bool isUserMode, bool isViewOnly, bool isImagePaddingAllowed)
        {
            _cameraProperties = cameraProperties;
            // Computed once here, so a tile that stays open past the HOURS_OF_NEW_MARK window
            // keeps showing the new sticker until it is rebuilt.
            _isNew = DateTime.Now - _cameraProperties.DateOfCreation < TimeSpan.FromHours(Const.HOURS_OF_NEW_MARK);

            _orderNum = _cameraProperties.OrderNum;
            _cameraName = _cameraProperties.Name;

            _isUserMode = isUserMode;
            _isViewOnly = isViewOnly;
            _isImagePaddingAllowed = isImagePaddingAllowed;

            // True when the mode is CONTINUE and there is either no schedule or the current time
            // falls inside it, or when the mode is NONE and MediaUtils reports the camera as
            // recorded. The getter also requires IsEnabled, so a disabled tile reads false
            // whatever is stored here.
            IsVideoRecordOn = (_cameraProperties.RecordingMode == Const.RecordingMode.CONTINUE &&
                               (!_cameraProperties.IsRecordingScheduleSet ||
                                MediaUtils.IsDateTimeAllowed(_cameraProperties.RecordingSchedule, DateTime.Now)))
                              || (_cameraProperties.RecordingMode == Const.RecordingMode.NONE &&
                                  MediaUtils.IsRecordedCamera(_cameraProperties.Id));

            // Only scheduled CONTINUE or MOTION_DETECTION cameras listen to the per-camera
            // scheduler. Tile_Loaded runs the same check but only when _cameraScheduler is null,
            // so the subscription made here is not doubled on the first Loaded.
            if (_cameraProperties.IsRecordingScheduleSet && (_cameraProperties.RecordingMode == Const.RecordingMode.CONTINUE ||
                                                             _cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION))
            {
                _cameraScheduler = CameraScheduler.GetInstance(_cameraProperties.Id);
                _cameraScheduler.TimeToStartRecord += _cameraScheduler_TimeToStartRecord;
                _cameraScheduler.TimeToEndRecord += _cameraScheduler_TimeToEndRecord;
            }

            // InitializeComponent must run before InitMotionDetectedAnimation, which targets
            // _canvasAttention from the XAML.
            InitializeComponent();

            InitMotionDetectedAnimation();
        }

        /// <summary>
        /// Raised by the shared scheduler on whatever thread it uses. The method first polls, for
        /// up to 5000 ms in 200 ms steps (at most 25 waits), while the engine still reports a
        /// recording on or a recorder still recorded. This lets a recording ended by
        /// TimeToEndRecord finish before a new one starts; after 5000 ms it goes on anyway.
        /// </summary>
        private async void _cameraScheduler_TimeToStartRecord(object sender, EventArgs e)
        {
            if (_mediaEngine?.VideoRecorder == null)
                return;

            int waitedMs = 0;
            int delayMs = 200;
            int totalDelayMs = 5000;

            while (_mediaEngine != null && (_mediaEngine.IsVideoRecordOn || (_mediaEngine.VideoRecorder?.IsVideoRecorded ?? false)) && waitedMs < totalDelayMs)
            {
                await System.Threading.Tasks.Task.Delay(delayMs);
                waitedMs += delayMs;
            }

            bool startRecording = false;
            // The start decision is made on the UI thread at Send priority because it reads the
            // badge-independent UI state, IsConnectionEnabled and the current engine. If anything
            // throws, startRecording stays false and nothing starts.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    bool scheduleOk = !_cameraProperties.IsRecordingScheduleSet || MediaUtils.IsDateTimeAllowed(_cameraProperties.RecordingSchedule, DateTime.Now);
                    startRecording = !_isLeaving
                        && Application.Current.MainWindow != null
                        && IsConnectionEnabled
                        && _mediaEngine?.VideoRecorder != null && !_mediaEngine.VideoRecorder.IsVideoRecorded
                        && !_mediaEngine.IsVideoRecordOn
                        && scheduleOk;
                }
                catch (Exception exc) { Logger.Error(exc); }
            }, DispatcherPriority.Send);

            try
            {
                if (startRecording)
                {
                    // StartRecordingAsync still rechecks the schedule and that media is flowing,
                    // and it ignores the call if another start is already running.
                    await StartRecordingAsync();
                }
            }
            catch (Exception exc) { Logger.Error(exc); }
        }

        /// <summary>
        /// The decision is taken on the UI thread. A stop is requested only when the tile is live,
        /// connected, and its recorder reports an active recording; otherwise the scheduler's end
        /// event is ignored.
        /// </summary>
        private async void _cameraScheduler_TimeToEndRecord(object sender, EventArgs e)
        {
            Logger.DebugOut("_cameraScheduler_TimeToEndRecord: " + DateTime.Now.Minute + ":" + DateTime.Now.Second);
            
            bool stopRecording = false;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    stopRecording = !_isLeaving
                        && Application.Current.MainWindow != null
                        && IsConnectionEnabled 
                        && _mediaEngine != null 
                        && _mediaEngine.VideoRecorder != null && _mediaEngine.VideoRecorder.IsVideoRecorded;
                }
                catch (Exception exc) { Logger.Error(exc); }
            }, DispatcherPriority.Send);
            
            // _mediaEngine is read again after the await because RestartMediaStream may have
            // replaced it meanwhile.
            if (stopRecording && _mediaEngine?.VideoRecorder != null)
            {
                await StopRecordingAsync(_mediaEngine.VideoRecorder);
            }
        }

        private void Tile_Loaded(object sender, RoutedEventArgs e)
        {
            // Cleared first so the async start below and the scheduler handlers are not blocked by
            // a flag left over from an earlier Unloaded.
            _isLeaving = false;
            // Restores the scheduler subscription that CameraTile_Unloaded removed when the tile
            // left the tree.
            if (_cameraScheduler == null && _cameraProperties.IsRecordingScheduleSet && 
                (_cameraProperties.RecordingMode == Const.RecordingMode.CONTINUE ||
                 _cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION))
            {
                _cameraScheduler = CameraScheduler.GetInstance(_cameraProperties.Id);
                _cameraScheduler.TimeToStartRecord += _cameraScheduler_TimeToStartRecord;
                _cameraScheduler.TimeToEndRecord += _cameraScheduler_TimeToEndRecord;
            }
            // A Loaded within two seconds of DragInProgress, or within RDP_EVENT_TIMEOUT ms of
            // MainWindow.SessionSwitchTime, keeps the existing engine and stream instead of
            // building new ones. CameraTile_Unloaded has the same session-switch guard, so such a
            // pair of events leaves the stream untouched.
            if (DateTime.Now - DragInProgress < TimeSpan.FromSeconds(2))
            {
                Logger.DebugOut("Drag return");
            }
            else if (DateTime.Now - MainWindow.SessionSwitchTime < TimeSpan.FromMilliseconds(Const.RDP_EVENT_TIMEOUT))
            {
                Logger.DebugOut("RDP Tile_Loaded delay: " + (DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds);
            }
            else
            {
                PrepareMediaStream();
                InitAndStartMediaStream();
            }
        }

        /// <summary>
        /// For an enabled camera it creates the engine, schedules record cleanup, wires events and
        /// shows the connecting placeholder; the engine must exist before InitMediaEngineEvents
        /// runs. For a disabled camera no engine is created. It shows the saved thumbnail in
        /// grayscale at 0.3 opacity over the disabled rectangle, or only the rectangle when no
        /// thumbnail file exists.
        /// </summary>
        private async void PrepareMediaStream()
        {
            if (IsConnectionEnabled)
            {
                _mediaEngine = new MediaEngine(_cameraProperties);
                ScheduleOldRecordsCleanup();
                InitMediaEngineEvents();
                PrepareThumb();
            }
            else
            {
                _imageTile.Visibility = Visibility.Collapsed;
                _imageTransparent.Visibility = Visibility.Collapsed;
                _ringProgress.Visibility = Visibility.Collapsed;
                _rectDisabled.Visibility = Visibility.Visible;

                var thumb = GetThumb();
                if (thumb != null)
                {
                    _imageBoxDisabled.Source = MediaUtils.ToGrayscale(thumb);
                    _imageBoxDisabled.Opacity = 0.3;
                }

                _imageBoxDisabled.Visibility = Visibility.Visible;
            }
        }

        private async void ScheduleOldRecordsCleanup()
        {
            try
            {
                // Spreads cleanup over time by tile order: OrderNum 3 waits 45000 + 3 * 2000 =
                // 51000 ms, and any OrderNum of 15 or more waits the cap of 75000 ms.
                int delayMs = 45000 + Math.Min(_cameraProperties.OrderNum, 15) * 2000;
                await System.Threading.Tasks.Task.Delay(delayMs);

                // Skipped if the tile has unloaded during the wait; errors are only logged,
                // because this runs as async void.
                if (_isLeaving || _mediaEngine == null)
                    return;

                await _mediaEngine.RemoveOldRecordsAsync();
            }
            catch (Exception ex) { Logger.Error(ex); }
        }

        /// <summary>
        /// An async void wrapper so Tile_Loaded can start the stream without awaiting it; failures
        /// are logged inside the awaited method.
        /// </summary>
        private async void InitAndStartMediaStream()
        {
            await InitAndStartMediaStreamAsync();
        }

        /// <summary>
        /// Builds a fresh engine for the same camera. The old one only gets ClearEvents and is not
        /// disposed here; DestroyMediaEngine is the path that disposes. Unlike PrepareMediaStream,
        /// it does not schedule record cleanup.
        /// </summary>
        public async void RestartMediaStream()
        {
            if (!IsConnectionEnabled || _isLeaving)
                return;

            try
            {
                if (_mediaEngine != null)
                {
                    try
                    {
                        _mediaEngine.ClearEvents();
                    }
                    catch (Exception ex) { Logger.Error(ex); }
                }

                _mediaEngine = new MediaEngine(_cameraProperties);
                InitMediaEngineEvents();
                PrepareThumb();

                await InitAndStartMediaStreamAsync();
            }
            catch (Exception ex) { Logger.Error(ex); }
        }

        private async System.Threading.Tasks.Task InitAndStartMediaStreamAsync()
        {
            if (!IsConnectionEnabled) return;

            // Staggers connection starts by tile order: OrderNum 0 starts at once, 5 waits 1500
            // ms, and 15 or more waits the cap of 4500 ms. This happens before the semaphore wait.
            int staggerMs = Math.Min(_cameraProperties.OrderNum, 15) * 300;
            if (staggerMs > 0) await System.Threading.Tasks.Task.Delay(staggerMs);

            // The semaphore is released in finally, so a failing InitMediaStream still frees the
            // slot for the next tile.
            await _connectionSemaphore.WaitAsync();
            try
            {
                await _mediaEngine.InitMediaStream(true, _mediaEngine.QualityMode);

                // The stream is initialised but not started if the tile unloaded or the main
                // window went away during the connect.
                if (!_isLeaving && Application.Current?.MainWindow != null)
                {
                    _mediaEngine.StartMediaStream();
                }
            }
            catch (Exception ex) { Logger.Error(ex); }
            finally { _connectionSemaphore.Release(); }
        }

        public long CameraId => _cameraProperties.Id;

        public int OrderNum => _orderNum;

        public string CameraName => _cameraName;

        public Brush BackColor { get; set; }

        private bool IsNew => _isNew;

        public MahApps.Metro.Controls.Tile Tile => _tile;

        public CameraProperties CameraProperties => _cameraProperties;

        /// <summary>
        /// Reports 0 while the tile is hidden, so a collapsed tile takes no space in layout. The
        /// stored width is truncated before the test, so 0.7 counts as unset and DEFAULT_TILE_WIDTH
        /// is returned. The setter writes straight to _tile.Width as well.
        /// </summary>
        public double TileWidth
        {
            get
            {
                if (TileVisibility == Visibility.Visible)
                {
                    if ((int)_tileWidth == 0)
                    {
                        return Const.DEFAULT_TILE_WIDTH;
                    }
                    return _tileWidth;
                }
                return 0;
            }
            set
            {
                _tileWidth = value;
                _tile.Width = _tileWidth;
                NotifyPropertyChanged("TileWidth");
            }
        }

        /// <summary>
        /// Same rules as TileWidth: 0 while hidden, DEFAULT_TILE_HEIGHT when the stored height
        /// truncates to 0.
        /// </summary>
        public double TileHeight
        {
            get
            {
                if (TileVisibility == Visibility.Visible)
                {
                    if ((int)_tileHeight == 0)
                    {
                        return Const.DEFAULT_TILE_HEIGHT;
                    }
                    return _tileHeight;
                }
                return 0;
            }
            set
            {
                _tileHeight = value;
                _tile.Height = _tileHeight;
                NotifyPropertyChanged("TileHeight");
            }
        }

        /// <summary>
        /// Returns a zero margin while hidden, so a collapsed tile leaves no gap.
        /// </summary>
        public Thickness TileMargin
        {
            get
            {
                if (TileVisibility == Visibility.Visible)
                {
                    return _tileMargin;
                }
                return new Thickness(0);
            }
            set
            {
                _tileMargin = value;
                NotifyPropertyChanged("TileMargin");
            }
        }

        public Const.UIMode UIMode
        {
            get { return _modeUI; }
            // TileVisibility depends on UIMode for disabled cameras, and width, height and margin
            // depend on TileVisibility, so all four bindings are refreshed.
            set
            {
                _modeUI = value;
                NotifyPropertyChanged("TileVisibility");
                NotifyPropertyChanged("TileWidth");
                NotifyPropertyChanged("TileHeight");
                NotifyPropertyChanged("TileMargin");
            }
        }

        /// <summary>
        /// Without an engine it reports BestQuality. A value set while the camera is disabled or
        /// has no engine is dropped, not remembered for the next engine.
        /// </summary>
        public Const.QualityMode QualityMode { 
            get { if (_mediaEngine != null) return _mediaEngine.QualityMode; else return Const.QualityMode.BestQuality; }
            set { if (IsConnectionEnabled && _mediaEngine != null) { _mediaEngine.QualityMode = value; } } }

        /// <summary>
        /// A disabled tile stays in place but is drawn at 0.2 opacity and shows the blocked
        /// sticker.
        /// </summary>
        public void SetEnabled(bool enable)
        {
            IsEnabled = enable;
            Opacity = enable ? 1 : 0.2;
            NotifyPropertyChanged("StickerBlockedVisibility");
        }

        /// <summary>
        /// On a disabled tile demo mode can only be switched off; a request to switch it on is
        /// ignored.
        /// </summary>
        public void SetDemo(bool demo)
        {
            if (IsEnabled || !demo)
            {
                IsDemo = demo;
                NotifyPropertyChanged("StickerDemoVisibility");
            }
        }

        public Visibility StickerNewVisibility
        {
            get { return IsNew ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility StickerBlockedVisibility
        {
            get { return IsEnabled ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility StickerDemoVisibility
        {
            get { return (IsDemo && IsEnabled) ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool IsDemo { get; set; }

        public Visibility EditVisibility
        {
            get { return (_isUserMode || _isViewOnly) ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>
        /// Needs both IS_BOT_ENABLED and a tile that is neither user-mode nor view-only.
        /// </summary>
        public Visibility RemoteViewVisibility
        {
            get
            {
                if (Const.IS_BOT_ENABLED)
                    return (_isUserMode || _isViewOnly) ? Visibility.Collapsed : Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility RecordingsVisibility
        {
            get { return _isViewOnly ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility ContextMenuVisibility
        {
            get { return _isViewOnly ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>
        /// An enabled camera is always visible. A disabled one is visible only in Full mode and
        /// collapses in every other mode.
        /// </summary>
        public Visibility TileVisibility
        {
            get
            {
                if (_cameraProperties != null && _cameraProperties.IsEnabled)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return UIMode == Const.UIMode.Full ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public float CameraRotateAngle => _cameraProperties.RotateAngle;

        public Boolean isCameraReflect { 
            get {
                if (_cameraProperties == null) return false;
                return _cameraProperties.IsReflect;
            } 
        }

        /// <summary>
        /// The division is in float. At 0° or 180°, 0/90 and 180/90 give 0 and 2, whose remainder
        /// is 0, so a reflected camera flips X. At 90° or 270° the remainder is 1, so
        /// CameraReflectValueY flips instead. An angle such as 45° gives 0.5 and also goes to Y.
        /// </summary>
        public float CameraReflectValueX
        {
            get
            {
                if (_cameraProperties == null) return 1;
                return _cameraProperties.IsReflect && ((CameraRotateAngle / 90) % 2) == 0 ? -1 : 1;
            }
        }

        public float CameraReflectValueY
        {
            get
            {
                if (_cameraProperties == null) return 1;
                return _cameraProperties.IsReflect && ((CameraRotateAngle / 90) % 2) > 0 ? -1 : 1;
            }
        }

        private BitmapImage GetThumb()
        {
            try
            {
                if (ImagePath != null)
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit and lets go of it.
                    // IgnoreImageCache skips WPF's cache for the same URI, so a thumbnail
                    // rewritten by SaveThumb is read fresh. Any failure is logged and null is
                    // returned.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    image.UriSource = new Uri(ImagePath);
                    image.EndInit();
                    return image;
                }
            }
            catch (Exception exc) { Logger.Error(exc); }

            return null;
        }

        /// <summary>
        /// Puts the tile into the connecting state: the transparent layer on top, live image and
        /// broken marker hidden, progress ring visible. Hosts are told through ImageChanged.
        /// </summary>
        private void PrepareThumb()
        {
            try
            {
                _imageTransparent.Visibility = Visibility.Visible;
                _imageTile.Visibility = Visibility.Hidden;
                _rectImageBroken.Visibility = Visibility.Hidden;
                _ringProgress.Visibility = Visibility.Visible;

                ImageChanged?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception exc) { Logger.Error(exc); }
        }

        public string ImagePath
        {
            get
            {
                // Checks the disk on every read, so the result reflects the current file and is
                // null until a thumbnail has been saved.
                var serverFile = string.Format(Const.ThumbNailFileMask, CameraId);
                var fi = new System.IO.FileInfo(serverFile);
                if (fi.Exists)
                {
                    return serverFile;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The lambdas read the _mediaEngine field when they run, not the engine they were attached
        /// to, so after a restart they act on the current engine. Only ShowVideoBroken marshals
        /// itself to the UI thread; the other handlers use UI elements as called.
        /// </summary>
        private void InitMediaEngineEvents()
        {
            if (!IsConnectionEnabled) return;

            _mediaEngine.ImageSourceChanged += (o, e) =>
            {
                ImageChanged?.Invoke(null, EventArgs.Empty);
            };
            _mediaEngine.VideoBroken += (o, e) =>
            {
                ShowVideoBroken();
            };
            _mediaEngine.VideoStarted += (o, e) =>
            {
                ShowVideoStarted();
            };
            _mediaEngine.ConnectionInProgress += (o, e) =>
            {
                ShowProgressRing();
            };
            // Recording stops first, then the error badge is shown. StartRecordingAsync hides that
            // badge again after a later successful start.
            _mediaEngine.RecordPathUnaccessable += async (o, e) =>
            {
                if (_mediaEngine != null)
                    await StopRecordingAsync(_mediaEngine.VideoRecorder);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _rectVideoRecError.Visibility = Visibility.Visible;
                }, DispatcherPriority.Send);
            };
            _mediaEngine.Error += (o, e) =>
            {
                Logger.Error("_mediaEngine.Error: " + e.GetException());
            };
            _mediaEngine.ImageReady += OnImageReady;
            _mediaEngine.MotionDetected += async (obj, e) =>
            {
                try
                {
                    // Motion handling needs a recorder. When the mode is MOTION_DETECTION, nothing
                    // is recording and the schedule allows it, recording starts. Every detection,
                    // recording or not, then pushes the engine's stop time out by
                    // RecordingMotionDuration, so continued motion keeps one recording going.
                    if (_mediaEngine.VideoRecorder != null)
                    {
                        bool scheduleAllowed = !_cameraProperties.IsRecordingScheduleSet ||
                                               MediaUtils.IsDateTimeAllowed(_cameraProperties.RecordingSchedule, DateTime.Now);

                        if (_cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION &&
                            !_mediaEngine.VideoRecorder.IsVideoRecorded &&
                            !_mediaEngine.IsVideoRecordOn &&
                            scheduleAllowed)
                        {
                            await StartRecordingAsync();
                        }

                        _mediaEngine.SetTimeToStopMotionDetectedRecord(_cameraProperties.RecordingMotionDuration);

                        // Listeners run synchronously before the finally below disposes
                        // BitmapValue, so a listener must copy the bitmap before it returns if it
                        // needs it later.
                        MotionDetected?.Invoke(this, e);
                    }
                }
                catch (Exception exc) { Logger.Error(exc); }
                finally
                {
                    e.BitmapValue?.Dispose();
                }
            };
            _mediaEngine.RecordShouldBeStopped += async (v, e) =>
            {
                // The sender is the recorder that should stop, which may be an older one than the
                // engine's current recorder.
                if (v is MediaStreamProcessor.VideoRecorder recorder)
                {
                    await StopRecordingAsync(recorder);
                }
            };

            _mediaEngine.RecordingStopped += MediaEngine_RecordingStopped;
        }

        private void OnImageReady(object sender, ImageReadyEventArgs e)
        {
            try
            {
                // This handler runs on whichever thread raises ImageReady and touches no UI
                // elements directly; everything visual goes through the dispatcher below.
                if (_isLeaving || Application.Current?.MainWindow == null)
                    return;

                var aVFrame = e.AVFrame;
                int frameWidth = aVFrame.width;
                int frameHeight = aVFrame.height;
                if (frameWidth == 0 || frameHeight == 0)
                    return;

                // The decoder's minimum delay between shown frames defaults to 100 ms. For cameras
                // not in motion-detection mode, a minimized parent window raises it to 1000 ms.
                int frameShownMinDelay = _mediaEngine?.MediaStreamDecoder?.FrameShownMinimumDelay ?? 100;
                if (_cameraProperties.RecordingMode != Const.RecordingMode.MOTION_DETECTION)
                {
                    if (((Window)ParentWindow)?.WindowState == WindowState.Minimized)
                        frameShownMinDelay = 1000;
                }

                // With a 100 ms delay and a frame shown at t = 0, a frame at 60 ms is dropped and
                // one at 120 ms is accepted.
                if ((DateTime.Now - _lastTimeFrameUpdate).TotalMilliseconds < frameShownMinDelay)
                    return;

                // Three bytes per pixel to match the Rgb24 bitmap: a 1920-pixel-wide frame has a
                // 5760-byte row.
                int stride = frameWidth * 3;
                byte[] buffer = e.FrameBuffer;
                if (buffer == null || buffer.Length == 0)
                    return;

                // Only the thread that changes the flag from 0 to 1 continues; any other frame is
                // dropped while an update is pending.
                if (Interlocked.CompareExchange(ref _bitmapUpdateQueued, 1, 0) != 0)
                    return;

                try
                {
                    // The buffer grows but never shrinks. Reusing it is sound because the flag
                    // above stops the next copy until the dispatcher callback that reads it has
                    // finished.
                    if (_frameBuffer == null || _frameBuffer.Length < buffer.Length)
                        _frameBuffer = new byte[buffer.Length];

                    // The frame is copied so the dispatcher callback does not read the event's
                    // array after this handler returns.
                    Buffer.BlockCopy(buffer, 0, _frameBuffer, 0, buffer.Length);
                    _frameWidth = frameWidth;
                    _frameHeight = frameHeight;
                    _frameStride = stride;

                    var capturedBuffer = _frameBuffer;
                    var capturedWidth = frameWidth;
                    var capturedHeight = frameHeight;
                    var capturedStride = stride;

                    // Background priority puts frame drawing behind input and layout work. The
                    // flag is cleared in the callback's finally even if drawing throws.
                    Application.Current?.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            try
                            {
                                if (!_isLeaving)
                                {
                                    UpdateWriteableBitmap(capturedBuffer, capturedWidth, capturedHeight, capturedStride);
                                    UpdateUIState();
                                }
                            }
                            finally
                            {
                                Interlocked.Exchange(ref _bitmapUpdateQueued, 0);
                            }
                        }),
                        DispatcherPriority.Background);

                    _lastTimeFrameUpdate = DateTime.Now;
                    _consecutiveAccessViolations = 0;
                }
                catch
                {
                    // Clears the flag when queuing fails; left set, it would block every later
                    // frame. The rethrow reaches the outer catch, which logs it.
                    Interlocked.Exchange(ref _bitmapUpdateQueued, 0);
                    throw;
                }
            }
            catch (AccessViolationException ex)
            {
                Logger.Error($"AccessViolation: {ex}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void UpdateWriteableBitmap(byte[] buffer, int width, int height, int stride)
        {
            try
            {
                // A new bitmap is made only when the frame size changes, so a steady stream writes
                // into the same bitmap. WritePixels reads stride * height bytes: 640 x 480 gives
                // 1920 * 480 = 921600, even if the reused buffer is longer.
                if (_writeableBitmap == null ||
                    _writeableBitmap.PixelWidth != width ||
                    _writeableBitmap.PixelHeight != height)
                {
                    ReinitializeWriteableBitmap(width, height);
                }

                if (_writeableBitmap == null) return;

                _writeableBitmap.WritePixels(
                    new Int32Rect(0, 0, width, height),
                    buffer,
                    stride,
                    0);
            }
            catch (Exception ex)
            {
                Logger.Error($"Bitmap update failed: {ex}");
            }
        }

        private void UpdateUIState()
        {
            try
            {
                // FirstFrameShown fires only while IsMediaFlowing is false and the image has a
                // laid-out size, and it sets that flag, so it fires once unless the flag is
                // cleared elsewhere. StartRecordingAsync relies on the same flag.
                if (_mediaEngine == null) return;

                if (!_mediaEngine.IsMediaFlowing &&
                    _imageTile.ActualWidth > 0 &&
                    _imageTile.ActualHeight > 0)
                {
                    _mediaEngine.IsMediaFlowing = true;
                    FirstFrameShown?.Invoke(this, EventArgs.Empty);
                }

                if (_imageTile.Visibility != Visibility.Visible && !_isLeaving)
                {
                    ShowVideoStarted();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"UI state update failed: {ex}");
            }
        }

        private void ReinitializeWriteableBitmap(int width, int height)
        {
            try
            {
                // Rgb24 at 96 dpi with no palette. The new bitmap becomes _imageTile.Source, which
                // ShowVideoStarted needs before it will switch to live video.
                _writeableBitmap = new WriteableBitmap(
                    width,
                    height,
                    96, 96,
                    PixelFormats.Rgb24, // RGB24 matches our converted format
                    null);

                _imageTile.Source = _writeableBitmap;
            }
            catch (Exception ex)
            {
                Logger.Error($"Bitmap reinitialization failed: {ex}");
            }
        }

        private async void Tile_Click(object sender, RoutedEventArgs e)
        {
            // Handled stops the click from bubbling to outer handlers. The button stays disabled
            // for 500 ms after the listeners return, so a double click raises TileClicked once.
            // The other button handlers below use the same pattern.
            if (!(sender is Button button)) return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                if (TileClicked != null)
                {
                    TileClicked(this, EventArgs.Empty);
                }

                await System.Threading.Tasks.Task.Delay(500);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same disable-for-500-ms pattern, raising ViewClicked.
        /// </summary>
        private async void View_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                if (ViewClicked != null)
                {
                    ViewClicked(this, EventArgs.Empty);
                }

                await System.Threading.Tasks.Task.Delay(500);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same pattern, raising RecordingsClicked.
        /// </summary>
        private async void Recordings_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                if (RecordingsClicked != null)
                {
                    RecordingsClicked(this, EventArgs.Empty);
                }

                await System.Threading.Tasks.Task.Delay(500);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same pattern, raising EditClicked.
        /// </summary>
        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                if (EditClicked != null)
                {
                    EditClicked(this, EventArgs.Empty);
                }

                await System.Threading.Tasks.Task.Delay(500);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same pattern, raising RemoveClicked.
        /// </summary>
        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                if (RemoveClicked != null)
                {
                    RemoveClicked(this, EventArgs.Empty);
                }

                await System.Threading.Tasks.Task.Delay(500);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async void RemoteView_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                if (CameraProperties != null)
                {
                    // Only a true setting opens the window; null or false raises
                    // RemoteAccessNeeded instead. ShowDialog blocks, so the button stays disabled
                    // until the dialog closes plus 500 ms.
                    if (ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed == true)
                    {
                        RemoteDescriptionWindow remoteWnd = ((MainWindow)Application.Current.MainWindow).RemoteDescriptionWindow;

                        remoteWnd.Camera = CameraProperties;
                        remoteWnd.ShowDialog();
                    }
                    else
                    {
                        if (RemoteAccessNeeded != null)
                        {
                            RemoteAccessNeeded(this, EventArgs.Empty);
                        }
                    }
                }

                await System.Threading.Tasks.Task.Delay(500);
            }
            catch (Exception exc) { Logger.Error(exc); }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private void ShowVideoStarted()
        {
            try
            {
                // Nothing changes until a frame has produced a bitmap source, so an early
                // VideoStarted leaves the progress ring up.
                if (_imageTile.Source as BitmapSource == null)
                {
                    return;
                }

                if (_imageTile.Visibility != Visibility.Visible)
                {
                    // Switches from placeholder or broken view to live video, saves the thumbnail
                    // once, and refreshes the cloud badges, which depend on the live image being
                    // visible.
                    _imageTransparent.Visibility = Visibility.Hidden;
                    _imageTile.Visibility = Visibility.Visible;
                    _rectImageBroken.Visibility = Visibility.Hidden;
                    _ringProgress.Visibility = Visibility.Hidden;

                    if (!_isThumbSaved)
                    {
                        _isThumbSaved = true;
                        SaveThumb();
                    }

                    CheckCloudStreamIndicator();
                }
            }
            catch (Exception exc) { Logger.Error(exc); }
        }

        private async void ShowVideoBroken()
        {
            try
            {
                // VideoBroken may arrive off the UI thread, so the work is marshalled to the
                // dispatcher when needed.
                if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        ShowVideoBroken_Directly();
                    }, DispatcherPriority.Background);
                }
                else
                {
                    ShowVideoBroken_Directly();
                }
            }
            catch (Exception exc) { Logger.Error(exc); }
        }

        private async void ShowVideoBroken_Directly()
        {
            try
            {
                // Runs unless the tile is already in the broken state, with the live image hidden
                // and the broken marker shown, so repeated VideoBroken events are absorbed.
                if (_imageTile.Visibility != Visibility.Hidden || _rectImageBroken.Visibility != Visibility.Visible)
                {
                    _rectImageBroken.Visibility = Visibility.Visible;

                    // The last frame is kept on the transparent layer, which LastImage then
                    // returns.
                    _imageTransparent.Source = _imageTile.Source;
                    _imageTransparent.Visibility = Visibility.Visible;
                    _imageTile.Visibility = Visibility.Hidden;
                    _ringProgress.Visibility = Visibility.Hidden;

                    ImageChanged?.Invoke(null, EventArgs.Empty);

                    // The engine is read into a local once, so the checks and the stop use the
                    // same engine even if the field is replaced or disposed meanwhile.
                    var engine = _mediaEngine; // local ref to avoid race with Dispose
                    if (engine != null && engine.IsVideoRecordOn && engine.VideoRecorder != null)
                    {
                        await StopRecordingAsync(engine.VideoRecorder);
                    }

                    CheckCloudStreamIndicator();
                }
            }
            catch { }
        }

        /// <summary>
        /// Called from ConnectionInProgress without dispatcher marshalling.
        /// </summary>
        private void ShowProgressRing()
        {
            _ringProgress.Visibility = Visibility.Visible;
            ImageChanged?.Invoke(null, EventArgs.Empty);
        }

        private async void CameraTile_Unloaded(object sender, RoutedEventArgs e)
        {
            // Mirrors the guard in Tile_Loaded: an Unloaded soon after a session switch leaves
            // engine, recording and scheduler subscription in place.
            if (DateTime.Now - MainWindow.SessionSwitchTime < TimeSpan.FromMilliseconds(Const.RDP_EVENT_TIMEOUT))
            {
                Logger.DebugOut("RDP CameraTile_Unloaded delay: " + (DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds);
                return;
            }

            try
            {
                // Set before any await so continuations and dispatcher callbacks already in flight
                // stop their work. The engine is detached but not disposed here.
                _isLeaving = true;
                if (_mediaEngine != null)
                {
                    _mediaEngine.UnbindMediaDecoder();
                    _mediaEngine.ClearEvents();

                    if (_mediaEngine.IsVideoRecordOn)
                    {
                        await StopRecordingAsync(_mediaEngine.VideoRecorder);
                    }
                }

                // Removes this tile's handlers from the shared scheduler instance so scheduler
                // events no longer call into an unloaded tile; Tile_Loaded adds them back.
                if (_cameraScheduler != null && _isLeaving)
                {
                    _cameraScheduler.TimeToStartRecord -= _cameraScheduler_TimeToStartRecord;
                    _cameraScheduler.TimeToEndRecord -= _cameraScheduler_TimeToEndRecord;
                    _cameraScheduler = null;
                }
            }
            catch (Exception exc) { Logger.Error(exc); }
        }

        public void DestroyMediaEngine()
        {
            Logger.DebugOut("DestroyMediaEngine()");
            try
            {
                // Returning here still runs the outer finally, so an engine whose decoder is null
                // is disposed without its parts being destroyed one by one. The _mediaEngine field
                // keeps its reference after disposal.
                if (_mediaEngine == null || _mediaEngine.MediaStreamDecoder == null) return;
                try
                {
                    if (_mediaEngine.MediaStreamDecoder != null)
                    {
                        _mediaEngine.MediaStreamDecoder.DestroyStreamDecoding("DestroyMediaEngine");
                    }
                    if (_mediaEngine.SoundStreamPlayer != null)
                    {
                        _mediaEngine.SoundStreamPlayer.Destroy();
                    }
                    if (_mediaEngine.VideoRecorder != null)
                    {
                        _mediaEngine.VideoRecorder.Destroy();
                    }
                    if (_mediaEngine.MjpegHandler != null)
                    {
                        _mediaEngine.MjpegHandler.Destroy();
                    }
                }
                catch (Exception exc) { Logger.Error(exc); }
            }
            finally
            {
                // Always dispose the MediaEngine to prevent leaks, even if cleanup threw
                try { _mediaEngine?.Dispose(); }
                catch (Exception ex) { Logger.Error(ex); }
            }
        }

        private void SaveThumb()
        {
            try
            {
                if (Application.Current == null) return;
                // Queued at Background priority so saving waits behind pending UI work; it
                // rechecks the source is a bitmap when it runs.
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        if (_imageTile != null && _imageTile.Source is BitmapSource && _cameraProperties != null)
                        {
                            MediaUtils.SaveThumbImage((BitmapSource)_imageTile.Source, _cameraProperties.Id);
                            Logger.DebugOut("'" + CameraName + "' resolution: " + ((int)((BitmapSource)_imageTile.Source).Width).ToString() + " X " + ((int)((BitmapSource)_imageTile.Source).Height).ToString());
                        }
                    }
                    catch (Exception ex) { Logger.Error(ex); }
                }), DispatcherPriority.Background);
            }
            catch (Exception exc) { Logger.Error(exc); }
        }

        /// <summary>
        /// Tried with a zero timeout in StartRecordingAsync, so a second start while one is running
        /// returns at once instead of queueing.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _semaphoreRecording = new System.Threading.SemaphoreSlim(1, 1);

        public async System.Threading.Tasks.Task StartRecordingAsync()
        {
            if (!await _semaphoreRecording.WaitAsync(0)) return;
            try
            {
                // The schedule is checked again here because callers may reach this method well
                // after they made their own check, for example after the 5000 ms wait in the
                // scheduler handler.
                if (_cameraProperties.IsRecordingScheduleSet &&
                    !MediaUtils.IsDateTimeAllowed(_cameraProperties.RecordingSchedule, DateTime.Now)) return;

                bool isMediaFlowing = false;
                await Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    // IsMediaFlowing is set only after the first frame is drawn, so no recording
                    // starts before live video appears.
                    isMediaFlowing = (_mediaEngine != null && _mediaEngine.IsMediaFlowing);
                });
                if (!isMediaFlowing) return;

                // A view-only tile never starts a recording; the semaphore is still released in
                // finally.
                if (!_isViewOnly)
                {
                    bool started = await _mediaEngine.StartRecordingAsync();

                    if (started)
                    {
                        await Application.Current?.Dispatcher.InvokeAsync(() =>
                        {
                            // All badges are cleared, then exactly one is shown. MOTION_DETECTION
                            // shows the motion badge. Otherwise a schedule with CONTINUE shows the
                            // schedule badge, and any other case shows the plain recording badge.
                            // StopRecordingAsync later reads these badges.
                            _rectVideoRecError.Visibility = Visibility.Collapsed;
                            _rectVideoMotionRec.Visibility = Visibility.Collapsed;
                            Logger.DebugOut("StartRecordingAsync() :: _rectVideoMotionRec.Visibility = Visibility.Collapsed");
                            _rectScheduleRec.Visibility = Visibility.Collapsed;
                            _rectVideoRec.Visibility = Visibility.Collapsed;

                            if (_cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION)
                            {
                                _rectVideoMotionRec.Visibility = Visibility.Visible;
                                Logger.DebugOut("StartRecordingAsync() :: _rectVideoMotionRec.Visibility = Visibility.Visible");
                            }
                            else
                            {
                                if (_cameraProperties.IsRecordingScheduleSet &&
                                    (_cameraProperties.RecordingMode == Const.RecordingMode.CONTINUE ||
                                     _cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION))
                                {
                                    _rectScheduleRec.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    _rectVideoRec.Visibility = Visibility.Visible;
                                }
                            }
                        }, DispatcherPriority.Send);
                    }
                }
            }
            catch (Exception exc) { Logger.Error(exc); }
            finally { _semaphoreRecording.Release(); }
        }

        public async System.Threading.Tasks.Task StopRecordingAsync(MediaStreamProcessor.VideoRecorder videoRecorderToStop)
        {
            try
            {
                // The stop is keyed on badge visibility. The badges' own Visibility is read, so
                // it holds even while the tile is not displayed. The badges are cleared before the
                // recording is finished, so a second call made while finishing does nothing.
                if (_rectScheduleRec.Visibility == Visibility.Visible || _rectVideoMotionRec.Visibility == Visibility.Visible || _rectVideoRec.Visibility == Visibility.Visible)
                {
                    // A view-only tile neither clears the badges nor finishes a recording.
                    if (!_isViewOnly)
                    {
                        await StopRecordingOnUi();

                        Logger.DebugOut("FINISH RECORDING[11]: LiveView.StopRecordingAsync: " + DateTime.Now.ToLongTimeString());
                        // Finishes the recorder the caller passed, which can differ from the
                        // engine's current recorder, then runs record cleanup.
                        await _mediaEngine?.FinishRecordingAsync(videoRecorderToStop);
                        await _mediaEngine?.RemoveOldRecordsAsync();
                    }
                }
            }
            catch (Exception exc) { Logger.Error(exc); }
        }

        /// <summary>
        /// Raised by the engine when a recording ends on its own; only the badges are cleared, and
        /// no finish or cleanup runs here.
        /// </summary>
        private void MediaEngine_RecordingStopped(object sender, EventArgs e)
        {
            try
            {
                _ = StopRecordingOnUi();
            }
            catch (Exception exc) { Logger.Error(exc); }
        }

        /// <summary>
        /// Send priority puts the badge change ahead of other queued dispatcher work, so a
        /// following StopRecordingAsync sees the badges already cleared.
        /// </summary>
        private async System.Threading.Tasks.Task StopRecordingOnUi()
        {
            await Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                _rectVideoRec.Visibility = Visibility.Collapsed;
                _rectVideoMotionRec.Visibility = Visibility.Collapsed;
                _rectScheduleRec.Visibility = Visibility.Collapsed;
            }, DispatcherPriority.Send);
        }

        public void SetAppearanceProperties(string fontName, int? fontSize, bool? bold, bool? italic, Color foreground)
        {
            // A null size uses DEFAULT_TILE_FONT_SIZE and a null font name uses
            // DEFAULT_TILE_FONT_FAMILY. Bold and italic need true, so null counts as false.
            int controlFontSize = fontSize ?? Const.DEFAULT_TILE_FONT_SIZE;
            _tile.TitleFontSize = controlFontSize;
            _tile.CountFontSize = controlFontSize;
            _tile.FontSize = controlFontSize;
            _tile.FontFamily = fontName != null ? new FontFamily(fontName) : Const.DEFAULT_TILE_FONT_FAMILY;
            _tile.FontWeight = (bold == true) ? FontWeights.Bold : FontWeights.Normal;
            _tile.FontStyle = (italic == true) ? FontStyles.Italic : FontStyles.Normal;
            _tile.Foreground = new SolidColorBrush(foreground);

            // The resource animation's target size is set to the new size.
            _animationTitleFontSize.To = controlFontSize;
            if (_tile.TitleFontSize != _animationTitleFontSize.To)
            {
                Storyboard pulsatingText = new Storyboard();
                pulsatingText.Children.Add(_animationTitleFontSize);
                pulsatingText.Begin(this, true);
            }
        }

        public void SetMainScreenProperties(bool? denyStretch, bool? maintainProportions)
        {
            // Padding or a true denyStretch gives Uniform, else UniformToFill. A false
            // maintainProportions then overrides both with Fill, even when padding is allowed.
            _imageTile.Stretch = (_isImagePaddingAllowed || denyStretch == true) ? Stretch.Uniform : Stretch.UniformToFill;
            if (maintainProportions == false)
            {
                _imageTile.Stretch = Stretch.Fill;
            }
        }
        
        private void InitMotionDetectedAnimation()
        {
            // A 600 ms fade of _canvasAttention from 0.6 to 0 opacity. Completed hides the canvas
            // again, and AnimateMotionDetected makes it visible and restarts the fade from 0.6 on
            // each call.
            var duration = new Duration(new TimeSpan(0, 0, 0, 0, 600));
            var animationBrushOpacity = new DoubleAnimation();
            animationBrushOpacity.From = 0.6;
            animationBrushOpacity.To = 0.0;
            animationBrushOpacity.Duration = duration;

            _storyboardMotionDetectedAnimation = new Storyboard();
            _storyboardMotionDetectedAnimation.Children.Add(animationBrushOpacity);

            Storyboard.SetTarget(animationBrushOpacity, _canvasAttention);
            Storyboard.SetTargetProperty(animationBrushOpacity, new PropertyPath(OpacityProperty));

            _storyboardMotionDetectedAnimation.Completed += (sender, args) =>
            {
                _canvasAttention.Visibility = Visibility.Hidden;
            };
        }

        public void AnimateMotionDetected()
        {
            _canvasAttention.Visibility = Visibility.Visible;
            _storyboardMotionDetectedAnimation.Begin();
        }

        public bool IsVideoRecordOn
        {
            get
            {
                // Reads false whenever the control is disabled, whatever was stored.
                return (_isVideoRecordOn && IsEnabled);
            }
            set
            {
                _isVideoRecordOn = value;
            }
        }

        public Stretch StretchType
        {
            get
            {
                // A null DenyStretch counts as true here and gives Uniform, and a null
                // MaintainImageProportions gives UniformToFill. With padding off, DenyStretch
                // false and MaintainImageProportions false, the result is Fill.
                if (_isImagePaddingAllowed || ApplicationProperties.MainScreenSettings.DenyStretch != false)
                {
                    return Stretch.Uniform;
                }
                else if (ApplicationProperties.MainScreenSettings.MaintainImageProportions != false)
                {
                    return Stretch.UniformToFill;
                }
                return Stretch.Fill;
            }
        }
        private DateTime VideoRecordStartTime { get; set; }

        public bool IsRemoved { get; set; }

        public bool IsTileLoaded => _imageTile != null && _imageTile.Visibility == Visibility.Visible;

        /// <summary>
        /// True when remote access is not allowed (null counts as not allowed) or when the camera
        /// has at least one remote output; so allowed access with no outputs gives false and the
        /// 0.4 opacity below.
        /// </summary>
        public bool IsRemoteViewEnabled => ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed != true || CameraProperties.RemoteOutputs != null && CameraProperties.RemoteOutputs.Count > 0;

        public float RemoteViewOpacity => IsRemoteViewEnabled ? 1f : 0.4f;

        public ImageSource CurrentImage => _imageTile != null && _imageTile.Visibility == Visibility.Visible ? _imageTile.Source : null;

        /// <summary>
        /// Returns the frame kept by ShowVideoBroken_Directly only while no live image is shown.
        /// </summary>
        public ImageSource LastImage => CurrentImage == null ? _imageTransparent.Source : null;

        /// <summary>
        /// These flags are read from the visibility of the matching visual elements; no separate
        /// state is kept.
        /// </summary>
        public bool IsConnectionBroken => _rectImageBroken != null && _rectImageBroken.Visibility == Visibility.Visible;

        public bool IsConnectionEnabled => _cameraProperties != null && _cameraProperties.IsEnabled;

        public bool IsConnectionLoading => _ringProgress != null && _ringProgress.Visibility == Visibility.Visible;

        public Const.RecordingMode RecordingMode
        {
            get
            {
                if (_cameraProperties != null)
                {
                    return _cameraProperties.RecordingMode;
                }
                return Const.RecordingMode.NONE;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised only for the names passed in; properties computed from others rely on callers
        /// such as UIMode and SetEnabled to name them.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private async void TileMenu_OnSave(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Only a visible live image is saved; the opacity flash from 0 to 1 over 800 ms gives
            // feedback. The frame is saved unrotated with the current time.
            if (!_imageTile.IsVisible) return;

            MediaUtils.AnimateUIElementOpacity(_imageTile, 0, 1f, TimeSpan.FromMilliseconds(800));
            if (_imageTile.Source is BitmapSource) await MediaUtils.SaveScreenShotAsync((BitmapSource)_imageTile.Source, _cameraProperties, DateTime.Now);
        }

        private void TileMenu_OnCopy(object sender, RoutedEventArgs e)
        {
            try
            {
                MediaUtils.AnimateUIElementOpacity(_imageTile, 0.2, 1f, TimeSpan.FromMilliseconds(300));
                if (_imageTile.Source is BitmapSource)
                {
                    BitmapSource bitmapSource = _imageTile.Source as BitmapSource;
                    // Unlike saving, copying applies RotateAngle, so the clipboard image has the
                    // rotation the camera is set to. Reflection is not applied.
                    if (_cameraProperties.RotateAngle != 0)
                        bitmapSource = new TransformedBitmap(bitmapSource, new RotateTransform(_cameraProperties.RotateAngle));
                    Clipboard.SetImage(bitmapSource);
                }
            }
            catch (Exception exc) { Logger.Error(exc); }
        }

        private void ContextMenu_OnOpened(object sender, RoutedEventArgs e)
        {
            // IsTileLoaded has no notification of its own, so it is refreshed each time the menu
            // opens.
            NotifyPropertyChanged("IsTileLoaded");
        }

        private void CheckCloudStreamIndicator()
        {
            // Each of the two CloudType values checked has its own badge. A badge shows only when
            // URL and key are set and live video is visible. When neither case matches, both
            // badges are collapsed; when one matches, the other badge is left as it was.
            if (_cameraProperties != null && _cameraProperties.CloudType == Const.CloudType.OLYMPUS && !string.IsNullOrEmpty(_cameraProperties.CloudUrl) && !string.IsNullOrEmpty(_cameraProperties.CloudKey) && _imageTile.Visibility == Visibility.Visible)
            {
                _rectYoutube.Visibility = Visibility.Visible;
            }
            else if (_cameraProperties != null && _cameraProperties.CloudType == Const.CloudType.GARMIN && !string.IsNullOrEmpty(_cameraProperties.CloudUrl) && !string.IsNullOrEmpty(_cameraProperties.CloudKey) && _imageTile.Visibility == Visibility.Visible)
            {
                _rectFacebook.Visibility = Visibility.Visible;
            }
            else
            {
                _rectYoutube.Visibility = Visibility.Collapsed;
                _rectFacebook.Visibility = Visibility.Collapsed;
            }
        }

        public float SoundVolume
        {
            // Without an engine the tile reports volume 0 and muted, and settings are dropped.
            get { if (_mediaEngine != null) return _mediaEngine.SoundVolume; else return 0; }
            set { if (_mediaEngine != null) { _mediaEngine.SoundVolume = value; } }
        }

        public bool IsMute
        {
            get { if (_mediaEngine != null) return _mediaEngine.IsSoundMute; else return true; }
            set { if (_mediaEngine != null) { _mediaEngine.IsSoundMute = value; } }
        }

        /// <summary>
        /// Sound only counts for RTSP or UDP multicast streams with at least one audio track.
        /// </summary>
        public bool IsSoundAvailable => _cameraProperties != null && (_cameraProperties.StreamMode == Const.StreamMode.RTSP || _cameraProperties.StreamMode == Const.StreamMode.UdpMulticast) && _cameraProperties.AudioTracksCounter > 0;

        public MediaEngine MediaEngine => _mediaEngine;

        /// <summary>
        /// Set by the host when a drag happens; Tile_Loaded skips starting a stream within two
        /// seconds of it.
        /// </summary>
        public DateTime DragInProgress { get; set; }

        private MainWindow ParentWindow
        {
            get
            {
                // Cached only once found, so a lookup made before the tile is inside a MainWindow
                // returns null and is tried again on the next read.
                if (_parentWindow == null)
                {
                    _parentWindow = Window.GetWindow(this) as MainWindow;
                }

                return _parentWindow;
            }
        }
    }
}
