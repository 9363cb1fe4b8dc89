using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using MahApps.Metro.Controls.Dialogs;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Threading;
using MahApps.Metro.Controls;
using System.Linq;
using System.Collections.Generic;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using PointCollection = System.Windows.Media.PointCollection;
using OnvifProcessor;
using System.Windows.Media.Animation;
using FFmpegProcessor;
using utils;

namespace IpCameraViewer.Pages
{
    /// <summary>
    /// Interaction logic for LiveView.xaml
    /// </summary>
    public partial class LiveView : Page, INotifyPropertyChanged
    {   
        /// <summary>
        /// Last mouse position relative to the parent window. Page_MouseMove compares each new
        /// position with it, so a MouseMove that reports the same position neither resets the idle
        /// time nor re-shows the bars.
        /// </summary>
        private Point? oldMouseLocation = null;

        /// <summary>
        /// True after the hide storyboard was last started. ShowToolBar uses it to skip a restart
        /// while the bar is already shown, and ParentWindow_SwitchToolbarVisibility uses it to
        /// decide which way to toggle when no explicit value is given.
        /// </summary>
        private bool _isToolbarHidden;
        /// <summary>
        /// Same role as _isToolbarHidden for the PTZ bar; it only changes after InitPTZbarAnimation
        /// has run.
        /// </summary>
        private bool _isPTZbarHidden;
        /// <summary>
        /// Set once by PrepareToLeavePage. Frame callbacks, timer ticks, scheduler handlers and the
        /// stream-start completion check it, so no UI or recording work starts after the page has
        /// begun leaving.
        /// </summary>
        private bool _isLeaving;

        /// <summary>
        /// Never null after construction, because the constructor throws when GetInstance returns
        /// null. Most members dereference it without a check.
        /// </summary>
        private readonly CameraProperties _cameraProperties;

        /// <summary>
        /// One-shot countdowns of Const.TOOLBAR_DELAY seconds after which the bars are hidden. Each
        /// tick stops its timer, and mouse or key activity restarts it.
        /// </summary>
        private DispatcherTimer _dispatcherToolbar;
        /// <summary>
        /// Stays null until InitPTZ has built a PTZ control. The PTZ methods treat null here as "no
        /// PTZ bar exists" and return early.
        /// </summary>
        private DispatcherTimer _dispatcherPTZbar;

        /// <summary>
        /// Last drop-down button clicked in the toolbar. HideToolBar keeps the toolbar visible
        /// while this button's menu is expanded.
        /// </summary>
        private DropDownButton _dropDownButton;
        private readonly long _cameraId;
        /// <summary>
        /// Null until a screenshot has been saved. IsLastScreenEnabled derives from it, and that
        /// property enables the "show last" menu item.
        /// </summary>
        private string _lastScreenPath;

        /// <summary>
        /// Looked up in the page resources by InitToolbarAnimation; the PTZ pair is looked up only
        /// when InitPTZbarAnimation runs.
        /// </summary>
        private Storyboard _storyBoardHideToolbar;
        private Storyboard _storyBoardShowToolbar;
        private Storyboard _storyBoardHidePTZbar;
        private Storyboard _storyBoardShowPTZbar;
        /// <summary>
        /// Built in code by InitMotionDetectedAnimation. It fades _canvasAttention out after a
        /// motion event.
        /// </summary>
        private Storyboard _storyboardMotionDetectedAnimation;

        /// <summary>
        /// Capacity 1. StartRecordingAsync takes it with a zero timeout, so a start request that
        /// overlaps another one (from motion, the scheduler, a key or a button) is dropped instead
        /// of queued.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreRecording = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _semaphoreShowFrame = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Null when the camera is disabled; every engine-related path checks the camera's
        /// IsEnabled flag or this field first.
        /// </summary>
        private MediaEngine _mediaEngine;

        private string _cameraName;
        /// <summary>
        /// In motion-detection mode the record-path warning appears only once until the next
        /// recording starts successfully, which resets this flag. In other modes the warning
        /// appears each time.
        /// </summary>
        private bool _isFolderWarningShown = false;

        /// <summary>
        /// Obtained per camera id by CheckRecordingSettings, and only when a schedule is set and
        /// the mode is MOTION_DETECTION or CONTINUE. Its handlers are removed in
        /// PrepareToLeavePage.
        /// </summary>
        private CameraScheduler _cameraScheduler;
        /// <summary>
        /// Sticky part of IsMotionIndicatorEnabled. Hovering over the indicator also counts as
        /// enabled, independently of this flag.
        /// </summary>
        private bool _isMotionIndicatorEnabled;
        /// <summary>
        /// Render target that frames are written into. ReinitializeWriteableBitmap recreates it
        /// whenever the frame size changes.
        /// </summary>
        private WriteableBitmap _writeableBitmap;
        /// <summary>
        /// Latest stream-start worker. Its completion handler ignores results from any older
        /// worker, so only the most recent start attempt is applied.
        /// </summary>
        private BackgroundWorker _startStreamBackgroundWorker;

        /// <summary>
        /// Time the last frame was queued for display. OnImageReady compares it with the decoder's
        /// FrameShownMinimumDelay to throttle the display rate.
        /// </summary>
        private DateTime _lastTimeFrameUpdate = DateTime.MinValue;
        /// <summary>
        /// Page-owned copy of the latest frame. It only grows, so a smaller frame reuses the larger
        /// array.
        /// </summary>
        private byte[] _frameBuffer;
        /// <summary>
        /// 0 or 1, changed only through Interlocked. 1 means a frame has been queued on the
        /// dispatcher and has not yet been drawn.
        /// </summary>
        private int _bitmapUpdateQueued;

        /// <summary>
        /// Throws when cameraId is 0 or no properties exist for it. Every main-window event
        /// subscribed here is removed again in PrepareToLeavePage, so the two lists must be changed
        /// together.
        /// </summary>
        public LiveView(long cameraId)
        {
            _cameraId = cameraId;

            if (_cameraId == 0)
            {
                throw new Exception(Properties.Resources.Archive_CameraId_Error);
            }

            _cameraProperties = CameraProperties.GetInstance(_cameraId, true);

            if (_cameraProperties == null)
            {
                throw new Exception(string.Format(Properties.Resources.LiveView_CameraProperties_Error, _cameraId));
            }

            _cameraName = _cameraProperties.Name;

            // Must run before any named XAML element such as _ringProgress or _imageBox is touched
            // below.
            InitializeComponent();

            if (_cameraProperties.IsEnabled)
            {
                // Old records are pruned first, and the engine events are wired before Page_Loaded
                // starts the stream, so no early event is missed.
                _mediaEngine = new MediaEngine(_cameraProperties);
                _mediaEngine.RemoveOldRecords();
                InitMediaEngineEvents();
            }
            else
            {
                _ringProgress.Visibility = Visibility.Collapsed;
                _rectDisabled.Visibility = Visibility.Visible;

                // GetThumb returns null when no thumbnail file exists or it cannot be loaded. In
                // that case only the disabled rectangle is shown.
                var bitmapImage = GetThumb();
                if (bitmapImage != null)
                {
                    // The thumbnail is shown in greyscale at 30% opacity so that a disabled camera
                    // is visibly different from a broken live stream.
                    _imageBoxDisabled.Source = MediaUtils.ToGrayscale(bitmapImage);
                    _imageBoxDisabled.Opacity = 0.3;
                    _imageBoxDisabled.Visibility = Visibility.Visible;

                    _imageBox.Visibility = Visibility.Collapsed;
                    _imageTransparent.Visibility = Visibility.Collapsed;
                    _labelWebcamBusy.Visibility = Visibility.Collapsed;
                }
            }


            // The toolbar timer starts counting here, so the bar hides TOOLBAR_DELAY seconds after
            // opening unless there is activity first.
            InitToolbarAnimation();
            InitMotionDetectedAnimation();

            // Closing calls PrepareToLeavePage only when the window really closes rather than
            // minimizing to the tray.
            ParentWindow.Closing += ParentWindow_Closing;

            if (_cameraProperties.IsEnabled)
            {
                // Runs in the background and sets IsRecordUnaccessable when the configured archive
                // folder does not exist.
                CheckArchivePath();

                ParentWindow.ExecutedCtrlC += CommandBinding_Executed_Ctrl_C;
                ParentWindow.ExecutedCtrlS += CommandBinding_Executed_Ctrl_S;
            }

            // The stored live-view settings apply first. Later changes come through
            // AppearanceSettingsChanged, which reads the window's dynamic settings instead.
            ApplyAppearanceSettings(ApplicationProperties.LiveViewSettings.FontName,
                ApplicationProperties.LiveViewSettings.FontSize,
                ApplicationProperties.LiveViewSettings.Bold,
                ApplicationProperties.LiveViewSettings.Italic,
                ApplicationProperties.LiveViewSettings.ForegroundLiveView);
            ParentWindow.AppearanceSettingsChanged += ParentWindow_AppearanceSettingsChanged;

            if (_cameraProperties.IsEnabled)
            {
                ParentWindow.SetSelectedCamera(_cameraProperties);
                ParentWindow.MotionSensitiveAdjustModeSwitched += ParentWindow_MotionSensitiveAdjustModeSwitched;
                ParentWindow.MotionSensitiveValueChanged += ParentWindow_MotionSensitiveValueChanged;
                ParentWindow.MotionAreaChanged += ParentWindow_MotionAreaChanged;
                ParentWindow.FlyoutsStatusChanged += ParentWindow_FlyoutsStatusChanged;
                ParentWindow.CameraConnectionPropertiesChanged += ParentWindow_CameraConnectionPropertiesChanged;

            }
            ParentWindow.SwitchToolbarVisibility += ParentWindow_SwitchToolbarVisibility;
            // Opening the page counts as user activity for the window's idle tracking.
            ParentWindow.IdleSinceDateTime = DateTime.Now;
        }

        /// <summary>
        /// Starts with _isToolbarHidden true and the timer already running. ShowToolBar therefore
        /// does not return early on the first mouse activity.
        /// </summary>
        private void InitToolbarAnimation()
        {
            _isToolbarHidden = true;
            _dispatcherToolbar = new DispatcherTimer();
            _dispatcherToolbar.Tick += dispatcherToolbarTimer_Tick;
            // TimeSpan(0, 0, n) is n seconds, so Const.TOOLBAR_DELAY is a count of seconds.
            _dispatcherToolbar.Interval = new TimeSpan(0, 0, Const.TOOLBAR_DELAY);
            _dispatcherToolbar.Start();
            _storyBoardHideToolbar = (Storyboard)TryFindResource("_storyBoardHideToolbar");
            _storyBoardShowToolbar = (Storyboard)TryFindResource("_storyBoardShowToolbar");
        }

        /// <summary>
        /// Called only from InitPTZ, once a PTZ control exists. Creating _dispatcherPTZbar here is
        /// what makes ShowPTZBar and the PTZ timer tick do anything.
        /// </summary>
        private void InitPTZbarAnimation()
        {
            _isPTZbarHidden = true;
            _dispatcherPTZbar = new DispatcherTimer();
            _dispatcherPTZbar.Tick += dispatcherPTZbarTimer_Tick;
            _dispatcherPTZbar.Interval = new TimeSpan(0, 0, Const.TOOLBAR_DELAY);
            _dispatcherPTZbar.Start();
            _storyBoardHidePTZbar = (Storyboard)TryFindResource("_storyBoardHidePTZbar");
            _storyBoardShowPTZbar = (Storyboard)TryFindResource("_storyBoardShowPTZbar");
        }

        /// <summary>
        /// Wires the engine events to page methods; ClearEvents in PrepareToLeavePage and
        /// DestroyMediaEngine removes them. Does nothing for a disabled camera, whose _mediaEngine
        /// is null.
        /// </summary>
        private void InitMediaEngineEvents()
        {
            if (_cameraProperties == null || !_cameraProperties.IsEnabled) return;

            _mediaEngine.VideoBroken += (o, e) =>
            {
                // ShowVideoBroken marshals itself to the UI thread, so this handler can be raised
                // from any thread.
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


            _mediaEngine.RecordPathUnaccessable += RecordPathUnaccessable;

            _mediaEngine.Error += (o, e) =>
            {
                // ParentWindow returns null off the UI thread, so the error is shown only when the
                // engine raises this event on the UI thread.
                if (ParentWindow != null)
                {
                    ParentWindow.ShowError(e.GetException().Message);
                }
            };

            // Order per motion event: check the schedule, start a motion recording if none runs,
            // pass the motion duration to the engine, then remote notification, event image, beep
            // and blink. While the main window is in motion adjust mode, the window's notify, beep
            // and blink switches replace the camera's own. The event's bitmap is disposed in
            // finally, after all of these consumers, even when one of them throws.
            _mediaEngine.MotionDetected += async (obj, e) =>
            {
                try
                {
                    // Without a recorder nothing in this handler runs, not even the beep, blink or
                    // notification.
                    if (_mediaEngine.VideoRecorder == null) return;

                    // True when no schedule is set; otherwise the current time must fall inside
                    // RecordingSchedule. Each action below requires it.
                    var scheduleAllowed = !_cameraProperties.IsRecordingScheduleSet || MediaUtils.IsDateTimeAllowed(_cameraProperties.RecordingSchedule, DateTime.Now);

                    // Starts only in MOTION_DETECTION mode when neither the engine nor the
                    // recorder reports an active recording. This keeps repeated motion events from
                    // starting a second recording.
                    if (_cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION && _mediaEngine?.VideoRecorder != null && !_mediaEngine.IsVideoRecordOn && !_mediaEngine.VideoRecorder.IsVideoRecorded && scheduleAllowed)
                    {
                        await StartRecordingAsync();
                    }
                    // Runs on every motion event, including when a recording is already active,
                    // and passes the camera's RecordingMotionDuration to the engine. The engine
                    // later raises RecordShouldBeStopped.
                    _mediaEngine.SetTimeToStopMotionDetectedRecord(_cameraProperties.RecordingMotionDuration);

                    //remotly notifying
                    var remotlyNotifyAllowed =
                        scheduleAllowed && ParentWindow.IsRemoteAccessAllowed && ((ParentWindow.IsMotionDetectionAdjustMode && ParentWindow.IsNotifyRemotlyOnMotion) ||
                        !ParentWindow.IsMotionDetectionAdjustMode && _cameraProperties.IsNotifyRemotlyOnMotion);

                    // Remote notification needs the schedule to allow it and remote access to be
                    // allowed, plus the flag that applies to the current mode: the window's flag
                    // in adjust mode, the camera's flag otherwise.
                    if (remotlyNotifyAllowed)
                        ParentWindow.NotifyAboutMotionDetected(_cameraProperties.Id, e.BitmapSourceValue, e.CountorsValue, _cameraProperties.RotateAngle, _cameraProperties.IsReflect);

                    //saving image from motion event
                    if (_cameraProperties.IsSaveImageOnMotion)
                    {
                        // Saved regardless of schedule or adjust mode, whenever the camera's
                        // IsSaveImageOnMotion is set.
                        ParentWindow.SaveEventImage(_cameraProperties.Id, e.BitmapSourceValue, e.CountorsValue, _cameraProperties.RotateAngle, _cameraProperties.IsReflect, DateTime.Now);
                    }

                    // The && binds tighter than ||, so this reads: schedule allowed AND (adjust
                    // mode with the window's beep flag, OR normal mode with the camera's beep
                    // flag).
                    var beepAllowed = scheduleAllowed && (ParentWindow.IsMotionDetectionAdjustMode && ParentWindow.IsBeepOnMotion ||
                        !ParentWindow.IsMotionDetectionAdjustMode && _cameraProperties.IsBeepOnMotion);
                    if (beepAllowed)
                        MediaUtils.PlayBeep();

                    // Blinking is also suppressed while the motion indicator is enabled, because
                    // contours are being drawn on the image then.
                    var blinkingAllowed = scheduleAllowed && !IsMotionIndicatorEnabled && (ParentWindow.IsMotionDetectionAdjustMode && ParentWindow.IsBlinkingOnMotion ||
                        !ParentWindow.IsMotionDetectionAdjustMode && _cameraProperties.IsBlinkingOnMotion);
                    if (blinkingAllowed)
                        AnimateMotionDetected();
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }
                finally
                {                    
                    // BitmapValue is disposed here, after every consumer above has received the
                    // event's image data.
                    e.BitmapValue?.Dispose();
                }
            };

            // The sender is the recorder to finish; StopRecordingAsync receives it directly
            // instead of reading _mediaEngine.VideoRecorder.
            _mediaEngine.RecordShouldBeStopped += async (object v, EventArgs e) =>
            {
                await StopRecordingAsync((MediaStreamProcessor.VideoRecorder)v);
            };

            // Frames come from OnImageReady. ContoursAppeared draws motion polygons,
            // FirstFrameShown sets up sound and PTZ, and RecordingStopped updates the REC UI when
            // the engine stops by itself.
            _mediaEngine.ImageReady += OnImageReady;  
            _mediaEngine.ContoursAppeared += MotionDetectionContoursAppeared;

            _mediaEngine.FirstFrameShown += MediaEngine_FirstFrameShown;
            _mediaEngine.RecordingStopped += MediaEngine_RecordingStopped;
        }

        /// <summary>
        /// Runs on the decoding thread for every decoded frame. A frame is dropped while the page
        /// is leaving, when it has a zero size, when it arrives sooner than FrameShownMinimumDelay
        /// after the last queued one, when its buffer is empty, or while an earlier frame still
        /// waits for the dispatcher. With a 40 ms minimum, a frame 25 ms after the last one is
        /// skipped, which caps display near 25 fps whatever the stream rate.
        /// </summary>
        private void OnImageReady(object sender, ImageReadyEventArgs e)
        {
            try
            {
                if (_isLeaving || Application.Current?.MainWindow == null) return;

                var frame = e.AVFrame;

                if (frame.width == 0 || frame.height == 0) return;

                int frameShownDelay = _mediaEngine.MediaStreamDecoder.FrameShownMinimumDelay;
                if ((DateTime.Now - _lastTimeFrameUpdate).TotalMilliseconds < frameShownDelay) return;

                int width = frame.width;
                int height = frame.height;
                // Three bytes per pixel to match PixelFormats.Rgb24 in
                // ReinitializeWriteableBitmap. A 1920-pixel row is 5760 bytes, so a 1920x1080
                // frame needs 6,220,800 bytes.
                int stride = width * 3;

                byte[] buffer = e.FrameBuffer;
                if (buffer == null || buffer.Length == 0) return;

                //skip the frame while the previous one still waits for the UI
                if (Interlocked.CompareExchange(ref _bitmapUpdateQueued, 1, 0) != 0) return;

                // From here the flag is 1 and belongs to this frame. The dispatcher's finally
                // clears it after drawing, and the catch below clears it if queuing fails.
                // Otherwise every later frame would be dropped.
                try
                {
                    // While the flag is set no other frame copies into _frameBuffer, so the queued
                    // frame can read the array while the next frame waits.
                    if (_frameBuffer == null || _frameBuffer.Length < buffer.Length)
                        _frameBuffer = new byte[buffer.Length];

                    // Only buffer.Length bytes are copied. Bytes after that in a larger reused
                    // array are left over from an earlier frame, and WritePixels reads just stride
                    // times height of them.
                    Buffer.BlockCopy(buffer, 0, _frameBuffer, 0, buffer.Length);

                    var frameBuffer = _frameBuffer;

                    // Background priority lets input and layout run before frame drawing. When the
                    // UI is busy, frames are dropped by the flag instead of piling up.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Checked again on the UI thread because PrepareToLeavePage may have
                            // run between queuing and execution.
                            if (!_isLeaving)
                            {
                                UpdateWriteableBitmap(frameBuffer, width, height, stride);
                                UpdateUIState();
                            }
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _bitmapUpdateQueued, 0);
                        }
                    }), DispatcherPriority.Background);

                    // The timestamp marks when the frame was queued, not when it was drawn, so the
                    // throttle measures arrival spacing.
                    _lastTimeFrameUpdate = DateTime.Now;
                }
                catch
                {
                    Interlocked.Exchange(ref _bitmapUpdateQueued, 0);
                    throw;
                }
            }
            catch (AccessViolationException ex)
            {
                // An AccessViolationException from frame data is logged with its own prefix; the
                // frame is lost and the next frame is handled normally.
                Monitoring.Logger.Error($"AccessViolation in LiveView: {ex}");
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread. It recreates the bitmap when width or height changes, then copies
        /// the whole frame into it. WritePixels reads stride times height bytes starting at offset
        /// 0 of buffer.
        /// </summary>
        private void UpdateWriteableBitmap(byte[] buffer, int width, int height, int stride)
        {
            try
            {
                if (_writeableBitmap == null || _writeableBitmap.PixelWidth != width || _writeableBitmap.PixelHeight != height)
                {
                    ReinitializeWriteableBitmap(width, height);
                }

                // ReinitializeWriteableBitmap logs its own failures, so after a failed first
                // creation the field is still null and the frame is skipped.
                if (_writeableBitmap == null) return;

                _writeableBitmap.WritePixels(
                    new Int32Rect(0, 0, width, height),
                    buffer,
                    stride,
                    0);
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error($"Bitmap update failed: {ex}");
            }
        }

        /// <summary>
        /// Marks the engine as flowing on the first drawn frame, provided the image has been laid
        /// out with a non-zero size. It also switches the overlays to playing when the image is not
        /// yet visible, so ShowVideoStarted runs on the transition, not for each frame.
        /// </summary>
        private void UpdateUIState()
        {
            try
            {
                if (!_mediaEngine.IsMediaFlowing &&
                    _imageBox.ActualWidth > 0 &&
                    _imageBox.ActualHeight > 0)
                {
                    _mediaEngine.IsMediaFlowing = true;
                }

                if (_imageBox.Visibility != Visibility.Visible && !_isLeaving)
                {
                    ShowVideoStarted();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error($"UI state update failed: {ex}");
            }
        }

        /// <summary>
        /// Mute is toggled on a thread-pool thread; callers do not wait, and failures are only
        /// logged.
        /// </summary>
        private async void SwitchSound(bool on)
        {
            await Task.Run(() =>
            {
                try
                {
                    if (_mediaEngine != null && _mediaEngine.SoundStreamPlayer != null)
                    {
                        _mediaEngine.SoundStreamPlayer.IsMute = !on;
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }
            });
        }

        /// <summary>
        /// The 96 DPI setting makes one bitmap pixel map to one device-independent unit. Assigning
        /// the bitmap to _imageBox.Source once means later WritePixels calls show without touching
        /// Source again.
        /// </summary>
        private void ReinitializeWriteableBitmap(int width, int height)
        {
            try
            {                
                _writeableBitmap = new WriteableBitmap(
                    width, height,
                    96, 96,
                    PixelFormats.Rgb24,
                    null);

                _imageBox.Source = _writeableBitmap;
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error($"Bitmap reinitialization failed: {ex}");
            }
        }

        /// <summary>
        /// Loaded and Unloaded also fire when a remote session is switched. Events within
        /// Const.RDP_EVENT_TIMEOUT ms of MainWindow.SessionSwitchTime are ignored, so the stream is
        /// not restarted by such a switch.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //ignore reloading caused by a remote session switch
            if ((DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds < Const.RDP_EVENT_TIMEOUT)
            {
                return;
            }

            if (_cameraProperties != null && _cameraProperties.IsEnabled && _mediaEngine != null)
            {
                InitAndStartMediaStream();

                if (_canvasMotionAreas != null && _cameraProperties != null && _cameraProperties.MotionAreasList != null)
                {
                    // Areas drawn here are in stored canvas coordinates.
                    // MediaEngine_FirstFrameShown redraws and rescales them once the image has a
                    // size.
                    SetMotionDetectedAreas(_cameraProperties.MotionAreasList);
                }
            }

            // Subscribed on every real Loaded and removed in PrepareToLeavePage.
            ParentWindow.PreviewKeyDown += LiveView_KeyDown;
            ParentWindow.CheckHddMemoryState(_cameraProperties.Id);
        }
        
        /// <summary>
        /// Public way to rerun the stream start; it does nothing for a disabled camera or once the
        /// page is leaving.
        /// </summary>
        public void RestartMediaStream()
        {
            try
            {
                if (_cameraProperties != null && _cameraProperties.IsEnabled && _mediaEngine != null && !_isLeaving)
                {
                    InitAndStartMediaStream();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// A new worker is created for each start and stored in the field. The completion handler
        /// then discards results from any earlier worker that finishes later. The argument is the
        /// camera's StreamMode.
        /// </summary>
        private void InitAndStartMediaStream()
        {
            try
            {
                _startStreamBackgroundWorker = new BackgroundWorker();
                _startStreamBackgroundWorker.WorkerSupportsCancellation = true;
                _startStreamBackgroundWorker.DoWork += startStreamBackgroundWorker_DoWork;
                _startStreamBackgroundWorker.RunWorkerCompleted += startStreamBackgroundWorker_WorkCompleted;

                _startStreamBackgroundWorker.RunWorkerAsync(_cameraProperties.StreamMode);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Runs on the worker thread. For non-ONVIF modes the result is just { streamMode }. For
        /// ONVIF the result is { streamMode, OnvifEngine, uri, hasSound }, or the caught exception.
        /// With a saved profile name there is one pass that reuses the saved URI and audio count.
        /// Without one, the camera's profiles are tried in order and each URI is probed with
        /// FFprobe until one yields video.
        /// </summary>
        private void startStreamBackgroundWorker_DoWork(object obj, DoWorkEventArgs args)
        {
            try
            {
                var streamMode = (Const.StreamMode)args.Argument;
                if (streamMode == Const.StreamMode.ONVIF)
                {                                        
                    onvif.services.Profile[] profiles = null;
                    int profileLastIndex = 0;
                    OnvifEngine onvifEngineInitial = null;

                    do
                    {
                        OnvifEngine onvifEngine = null;

                        string uri = null;
                        var audioExists = FFprobeChecker.RTSP_NO_VIDEO;

                        // Each new pass disposes the engine from the pass before, so only the last
                        // pass's engine stays alive for the result.
                        onvifEngineInitial?.Dispose();

                        // A saved profile is trusted as it is: no URI request and no probe, with
                        // audio taken from AudioTracksCounter.
                        if (!string.IsNullOrEmpty(_cameraProperties.ProfileName))
                        {
                            onvifEngine = new OnvifEngine(_cameraProperties.Path, _cameraProperties.AuthLogin, _cameraProperties.AuthPassword, _cameraProperties.ProfileName);
                            uri = _cameraProperties.AuxValue;
                            audioExists = _cameraProperties.AudioTracksCounter > 0 ? FFprobeChecker.RTSP_VIDEO_SOUND : FFprobeChecker.RTSP_VIDEO_WITHOUT_SOUND;
                        }
                        else
                        {
                            // On the first pass profiles is still null, so the engine gets the
                            // stored, empty profile name and the profile list is read from it. On
                            // later passes it gets profiles[profileLastIndex].name.
                            onvifEngine = new OnvifEngine(_cameraProperties.Path, _cameraProperties.AuthLogin, _cameraProperties.AuthPassword,
                            profiles == null || profiles[profileLastIndex] == null ? _cameraProperties.ProfileName : profiles[profileLastIndex].name);

                            // uri is declared inside the loop, so it is null here and every pass
                            // asks the camera for the media URI of its profile.
                            if (string.IsNullOrEmpty(uri))
                            {
                                var uriTask = onvifEngine.GetMediaUri();
                                // The wait is bounded by Const.PATIENT_HTTP_DELAY ms. On timeout
                                // uri stays null, and the profile is not saved as found.
                                if (uriTask.Wait(Const.PATIENT_HTTP_DELAY))
                                {
                                    uri = uriTask.Result;
                                }
                                else
                                {
                                    Monitoring.Logger.Error("Onvif GetMediaUri timed out (" + Const.PATIENT_HTTP_DELAY + " ms), profile skipped");
                                }

                                // Reset before probing; any failure in the probe leaves it at
                                // RTSP_NO_VIDEO, so this profile is not accepted.
                                audioExists = FFprobeChecker.RTSP_NO_VIDEO;
                                try
                                {
                                    using (var ffRobeChecker = new FFprobeChecker())
                                    {
                                        // The probe needs credentials inside the URL; a null
                                        // password is replaced with an empty string.
                                        var uriWithPassword = MediaUtils.ApplyUrlPassword(uri, _cameraProperties.AuthLogin, _cameraProperties.AuthPassword == null ? string.Empty : _cameraProperties.AuthPassword);
                                        audioExists = ffRobeChecker.CheckMediaExists(uriWithPassword);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Monitoring.Logger.Error(ex);
                                }
                            }
                        }

                        // The result is overwritten on each pass, so the completion handler sees
                        // the last profile tried: the first one with video, or the final one when
                        // none had video.
                        args.Result = new object[] { streamMode, onvifEngine, uri, audioExists == FFprobeChecker.RTSP_VIDEO_SOUND };

                        onvifEngineInitial = onvifEngine;

                        // A saved profile ends the loop after its single pass.
                        if (!string.IsNullOrEmpty(_cameraProperties.ProfileName))
                        {
                            //if user set a specific profile we appreciate it
                            break;
                        }
                        else
                        {
                            // Only the first pass sets this list; if that engine returns null, the
                            // loop ends after one pass.
                            if (profiles == null)
                            {
                                profiles = onvifEngine.Profiles;
                            }

                            //let's remember the profile name and the stream uri and the track count once video is found
                            if (string.IsNullOrEmpty(_cameraProperties.ProfileName) && !string.IsNullOrEmpty(uri) && profiles != null && profiles[profileLastIndex] != null
                                && (audioExists == FFprobeChecker.RTSP_VIDEO_SOUND || audioExists == FFprobeChecker.RTSP_VIDEO_WITHOUT_SOUND))
                            {
                                // Storing the profile, URI and track count (1 with sound, 0
                                // without) lets the next start take the single-pass branch above.
                                // Example: with three profiles where only the second yields video,
                                // the second profile's name is saved and the loop stops at index
                                // 1.
                                _cameraProperties.ProfileName = profiles[profileLastIndex].name;
                                _cameraProperties.AuxValue = uri;
                                _cameraProperties.AudioTracksCounter = (audioExists == FFprobeChecker.RTSP_VIDEO_SOUND ? 1 : 0);
                                _cameraProperties.Save();

                                if (audioExists == FFprobeChecker.RTSP_VIDEO_SOUND || audioExists == FFprobeChecker.RTSP_VIDEO_WITHOUT_SOUND)
                                {
                                    //video has been found
                                    break;
                                }
                            }
                        }

                        // The loop ends when the list is exhausted; with no video found, the last
                        // tried profile's data is what remains in the result.
                        profileLastIndex++;

                    } while (profiles != null && profileLastIndex < profiles.Length);

                    //dispose onvif engine creted here and NOT used later
                    if (onvifEngineInitial != null)
                    {
                        // Compares the engine handed to the completion handler with the last one
                        // created here before disposing.
                        var arr = args.Result as object[];
                        if (arr != null && arr.Length > 1 && arr[1] != onvifEngineInitial)
                        {
                            onvifEngineInitial.Dispose();
                        }
                    }
                }
                else
                {
                    args.Result = new object[] { streamMode };
                }
            }
            catch (Exception ex)
            {
                // The exception is passed as the result because the completion handler rethrows it
                // on the UI thread, where it is shown to the user.
                args.Result = ex;
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork. Results from an older worker and results that arrive
        /// after the page began leaving are ignored. For ONVIF it checks the URI, stores a changed
        /// URI and audio count, and builds the PTZ bar. It then initializes the media stream and
        /// starts it unless the page is now leaving. Any failure is shown through
        /// ParentWindow.ShowError.
        /// </summary>
        private async void startStreamBackgroundWorker_WorkCompleted(object obj, RunWorkerCompletedEventArgs args)
        {            
            if (obj != _startStreamBackgroundWorker)
            {
                Monitoring.Logger.DebugOut("startStreamBackgroundWorker: stale result ignored");
                return;
            }

            try
            {
                if (_isLeaving) return;

                if (args.Result is Exception)
                    throw (Exception)args.Result;

                var streamMode = (Const.StreamMode)((object[])args.Result)[0];

                if (streamMode == Const.StreamMode.ONVIF)
                {
                    var uri = ((object[])args.Result)[2] as string;                   

                    // Fails only when neither the fresh URI nor a saved AuxValue exists, so a
                    // camera that answered once can still start when the current request timed
                    // out.
                    if (string.IsNullOrWhiteSpace(uri) && string.IsNullOrWhiteSpace(_cameraProperties.AuxValue))
                    {
                        throw new Exception("Camera doesn't support ONVIF protocol");
                    }

                    var audioExists = false;
                    try
                    {
                        audioExists = (bool)((object[])args.Result)[3];
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error(ex);
                    }

                    // Written only when the URI differs from the stored one, so an unchanged URI
                    // causes no Save.
                    if (_cameraProperties.AuxValue != uri)
                    {
                        _cameraProperties.AuxValue = uri;
                        _cameraProperties.AudioTracksCounter = (audioExists ? 1 : 0);
                        _cameraProperties.Save();
                    }

                    var onvifEngine = ((object[])args.Result)[1] as OnvifEngine;
                    if (onvifEngine != null)
                    {
                        // A profile change from the PTZ control reloads the whole page through
                        // OnvifProfileChanged. InitPTZ is not awaited, so stream initialization
                        // below does not wait for the PTZ controls.
                        onvifEngine.ProfileChanged += OnvifProfileChanged;
                        InitPTZ(onvifEngine);
                    }
                }
                
                // Media stream initialization is awaited with best quality, and _isLeaving is
                // checked again afterwards because the user may leave the page during the await.
                await _mediaEngine.InitMediaStream(false, Const.QualityMode.BestQuality);

                if (!_isLeaving)
                {
                    //that take may take time so don't wait
                    _mediaEngine.StartMediaStream();
                }
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex, true);
                Monitoring.Logger.Error(ex);
            }            
        }

        /// <summary>
        /// Builds the PtzControl from the ONVIF engine and the current flow state, waits for its
        /// controls, and places it in _ctrlPTZ. It then creates the PTZ timer, so the PTZ methods
        /// start working, and slides the bar in. When the slide completes, EnablePtzControls sets
        /// the buttons from IsMediaFlowing. Failures are logged and leave the page without a PTZ
        /// bar.
        /// </summary>
        private async Task InitPTZ(OnvifEngine onvif)
        {
            try
            {
                var ptz = new Control.PtzControl(onvif, IsMediaFlowing);
                await ptz.InitControls();
                _ctrlPTZ.Content = ptz;
                InitPTZbarAnimation();
                _storyBoardShowPTZbar.Completed += _storyBoardShowPTZbar_Completed;
                _storyBoardShowPTZbar.Begin();
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        private void _storyBoardShowPTZbar_Completed(object sender, EventArgs e)
        {
            EnablePtzControls();
        }

        /// <summary>
        /// Persists a changed profile name, then reloads the LiveView frame for the same camera so
        /// the stream restarts with that profile.
        /// </summary>
        private void OnvifProfileChanged(object sender, EventArgs e)
        {
            if (sender is OnvifEngine onvifEngine)
            {
                if (onvifEngine.Profile != null && onvifEngine.Profile.name != _cameraProperties.ProfileName)
                {
                    _cameraProperties.ProfileName = onvifEngine.Profile.name;
                    _cameraProperties.Save();
                }
            }

            ParentWindow.ChangeFrameAsync(Const.Frames.LiveView, _cameraId);
        }
        
        /// <summary>
        /// Converts the slider value to a 0 to 1 fraction of its Maximum for the engine and stores
        /// it as a percentage. With Maximum 100 and value 37.8, the cast gives 37, the engine gets
        /// 0.37 and 37 is saved. With Maximum 10 and value 7, the engine gets 0.7 and 70 is saved.
        /// </summary>
        private async void SoundVolume_VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_cameraProperties.IsEnabled) return;

            if (e.NewValue != e.OldValue)
            {
                var value = (int)e.NewValue;

                await Application.Current.Dispatcher.InvokeAsync((() =>
                {
                    _mediaEngine.SoundVolume = value / (float)((Slider)sender).Maximum;
                }));

                // The save is queued after the engine assignment on the same dispatcher, so the
                // stored value follows the volume that was applied.
                await Application.Current.Dispatcher.InvokeAsync((() =>
                {
                    // Save volume value AFTER successful volume change
                    try
                    {
                        Properties.Settings.Default.SoundVolume = (int)(value / (float)((Slider)sender).Maximum * 100f);
                        Properties.Settings.Default.Save();
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Logger.Error(ex);
                    }
                }));
            }
        }

        /// <summary>
        /// Can be raised from the engine on any thread. Off the UI thread the work is queued at
        /// Send, the highest dispatcher priority; the returned task is not observed, so its errors
        /// are not logged here.
        /// </summary>
        private void ShowVideoBroken()
        {
            try
            {
                // Application.Current.Dispatcher is the UI dispatcher, so CheckAccess tells
                // whether the caller is on the UI thread.
                if (!Application.Current.Dispatcher.CheckAccess()) 
                {
                    //not UI thread - dispatching..
                    Application.Current.Dispatcher.InvokeAsync((Action)(() =>
                    {
                        ShowVideoBroken_Directly();
                    }), DispatcherPriority.Send);
                }
                else
                {
                    //  UI thread - executing.
                    ShowVideoBroken_Directly();
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Does nothing when the broken state is already shown, so repeated VideoBroken events cost
        /// nothing. It keeps the last frame visible in _imageTransparent, hides the live image,
        /// shows the broken rectangle, and clears old contours. It also stops any running
        /// recording, updates the PTZ buttons and refreshes the bound flags that depend on flow.
        /// </summary>
        private async Task ShowVideoBroken_Directly()
        {
            if (_imageBox.Visibility == Visibility.Hidden && _rectImageBroken.Visibility == Visibility.Visible)
            {
                return;
            }
            // Copying the source before hiding _imageBox leaves the last picture on screen behind
            // the broken overlay.
            _imageTransparent.Source = _imageBox.Source;
            _imageTransparent.Visibility = Visibility.Visible;

            _imageBox.Visibility = Visibility.Hidden;
            
            _ringProgress.Visibility = Visibility.Collapsed;

            _rectImageBroken.Visibility = Visibility.Visible;
            _canvasMotionRects.Children.Clear();

            if (_cameraProperties.StreamMode == Const.StreamMode.WEBCAM)
            {
                _labelWebcamBusy.Visibility = Visibility.Visible;
            }

            // ShowVideoStarted sets the plain name back when video returns.
            CameraName = _cameraProperties.Name + ", " + Properties.Resources.LiveView_Disconnected_Word;

            // A recording running when the stream breaks is stopped through the normal stop path,
            // so the REC badge and button are reset as well.
            if ((_mediaEngine?.IsVideoRecordOn ?? false) && _mediaEngine.VideoRecorder != null)
            {
                await StopRecordingAsync(_mediaEngine.VideoRecorder);
            }

            EnablePtzControls();

            NotifyPropertyChanged("IsFirstFrameShown");
            NotifyPropertyChanged("IsSoundEnabled");
            NotifyPropertyChanged("IsStreamToCloudEnabled");
            NotifyPropertyChanged("StreamToCloudColor");
            NotifyPropertyChanged("ViewboxMotionSensitiveVisibility");
            NotifyPropertyChanged("MotionDetectedAreasVisibility");
        }

        /// <summary>
        /// Works only when _imageBox already has a bitmap and some overlay still shows a
        /// non-playing state, so its side effects run once per switch to playing. Those side
        /// effects are: overlays restored, name reset, auto-recording checked, this camera saved as
        /// the last opened live page, a thumbnail written and the window focused.
        /// </summary>
        private void ShowVideoStarted()
        {
            if (_imageBox.Source as BitmapSource == null)
            {
                return;
            }

            if (_ringProgress.Visibility == Visibility.Visible ||
                _imageBox.Visibility != Visibility.Visible ||
                _rectImageBroken.Visibility == Visibility.Visible)
            {
                if (_rectImageBroken.Visibility == Visibility.Visible)
                    _rectImageBroken.Visibility = Visibility.Collapsed;

                if (_ringProgress.Visibility == Visibility.Visible)
                    _ringProgress.Visibility = Visibility.Collapsed;

                if (_imageBox.Visibility == Visibility.Collapsed || _imageBox.Visibility == Visibility.Hidden)
                    _imageBox.Visibility = Visibility.Visible;

                if (_imageTransparent.Visibility == Visibility.Visible)
                    _imageTransparent.Visibility = Visibility.Hidden;

                if (_labelWebcamBusy.Visibility == Visibility.Visible)
                    _labelWebcamBusy.Visibility = Visibility.Collapsed;

                CameraName = _cameraProperties.Name;

                // May start recording right away, depending on the recording mode, schedule and
                // saved manual state.
                CheckRecordingSettings();

                try
                {
                    //save this camera as last opened
                    Properties.Settings.Default.CameraId = _cameraId;
                    Properties.Settings.Default.Page = (byte)Const.Frames.LiveView;
                    Properties.Settings.Default.Save();
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }

                // The thumbnail is refreshed from the first visible frame each time video starts;
                // GetThumb reads it later for disabled cameras.
                SaveThumb();

                ParentWindow.Focus();
            }
        }

        /// <summary>
        /// Starts recording in any of three cases. First: motion mode with no active recording, a
        /// recorder that reports not recorded, and no recording already started by startup options.
        /// Second: continuous mode with no schedule or within it. Third: manual mode for a camera
        /// stored in the recorded-cameras list, which resumes a manual recording. In motion or
        /// continuous mode with a schedule set, it also subscribes to the scheduler's start and end
        /// events.
        /// </summary>
        private async void CheckRecordingSettings()//VideoRecording button existance based on record mode
        {
            if (_cameraProperties != null && ParentWindow != null)
            {
                // VideoRecorder?.IsVideoRecorded == false is false when the recorder is null, so
                // the motion case needs an existing recorder.
                if ((_cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION && _mediaEngine != null &&
                    !_mediaEngine.IsVideoRecordOn && _mediaEngine.VideoRecorder?.IsVideoRecorded == false && !ParentWindow.StartupOptions.IsRecordStarted) ||
                    (_cameraProperties.RecordingMode == Const.RecordingMode.CONTINUE && (!_cameraProperties.IsRecordingScheduleSet || 
                    MediaUtils.IsDateTimeAllowed(_cameraProperties.RecordingSchedule, DateTime.Now)) 
                    || _cameraProperties.RecordingMode == Const.RecordingMode.NONE && MediaUtils.IsRecordedCamera(_cameraProperties.Id)))
                {
                    await StartRecordingAsync();
                }

                //create camera scheduler
                if (_cameraProperties.IsRecordingScheduleSet && (_cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION || _cameraProperties.RecordingMode == Const.RecordingMode.CONTINUE))
                {
                    _cameraScheduler = CameraScheduler.GetInstance(_cameraProperties.Id);
                    _cameraScheduler.TimeToStartRecord += _cameraScheduler_TimeToStartRecord;
                    _cameraScheduler.TimeToEndRecord += _cameraScheduler_TimeToEndRecord;
                }
            }
        }

        /// <summary>
        /// First waits up to 5000 ms in 200 ms steps (25 checks) while the engine or recorder still
        /// reports a recording, for example a motion recording that is finishing. If that recording
        /// ends after 1.3 s, the loop exits at 1400 ms. The leave, enabled and recording state is
        /// then read on the dispatcher and the schedule is checked again before starting.
        /// </summary>
        private async void _cameraScheduler_TimeToStartRecord(object sender, EventArgs e)
        {
            var waitedMs = 0;
            var delayMs = 200;
            var totalDelayMs = 5000; //waiting for MD finished

            while (_mediaEngine != null && (_mediaEngine.IsVideoRecordOn || _mediaEngine.VideoRecorder?.IsVideoRecorded == true) && waitedMs < totalDelayMs)
            {
                await Task.Delay(delayMs);
                waitedMs += delayMs;
            }

            bool startRecording = false;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Read on the UI dispatcher so the decision uses the same state the UI code
                // changes.
                startRecording = !_isLeaving && _cameraProperties.IsEnabled && !_mediaEngine.IsVideoRecordOn;
            });

            var scheduleAllowed = !_cameraProperties.IsRecordingScheduleSet || MediaUtils.IsDateTimeAllowed(_cameraProperties.RecordingSchedule, DateTime.Now);
            if (startRecording && scheduleAllowed)
            {
                await StartRecordingAsync();
            }
        }

        /// <summary>
        /// Stops only when the recorder reports an active recording. An exception while reading
        /// that state is logged and leaves stopRecording false, so nothing is stopped.
        /// </summary>
        private async void _cameraScheduler_TimeToEndRecord(object sender, EventArgs e)
        {
            bool stopRecording = false;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    stopRecording = !_isLeaving && _cameraProperties.IsEnabled && _mediaEngine != null && _mediaEngine.VideoRecorder != null && _mediaEngine.VideoRecorder.IsVideoRecorded;
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }                
            });

            if (stopRecording && _mediaEngine?.VideoRecorder != null)
            {
                await StopRecordingAsync(_mediaEngine.VideoRecorder);
            }
        }

        /// <summary>
        /// Receives the window's PreviewKeyDown, so it sees keys before focused controls do.
        /// Nothing runs while a dialog is open or in view-only or user mode. F11, Escape and Enter
        /// act wherever focus is. Space, Delete and Back act only when focus is not on a
        /// button-like or editable control, so typing and button activation keep their own meaning.
        /// </summary>
        private async void LiveView_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;

                if (ParentWindow.IsDialogOpened || ParentWindow.IsAnyDialogOpen ||
                    ParentWindow.StartupOptions.IsViewOnly || ParentWindow.StartupOptions.IsUserMode)
                {
                    return;
                }

                switch (e.Key)
                {
                    case Key.F11:  //FullScreen
                        // Hides both bars instantly when the window's view mode is FullScreen at
                        // the time of the key, otherwise shows them instantly.
                        if (ParentWindow.ViewMode == MainWindow.WindowMode.FullScreen)
                        {
                            ShowToolbar(false, true);
                            ShowPTZBar(false, true);
                        }
                        else
                        {
                            ShowToolbar(true, true);
                            ShowPTZBar(true, true);
                        }

                        e.Handled = true;
                        break;
                    case Key.Escape: //Show Menu
                        ShowToolBar();
                        ShowPTZBar();

                        // Escape also clears the sticky motion indicator, which removes the
                        // contours it enabled.
                        if (IsMotionDetectionEnabled && IsMediaFlowing)
                        {
                            IsMotionIndicatorEnabled = false;
                            UpdateMotionDetectionIndicator();
                        }

                        e.Handled = true;
                        break;
                    case Key.Enter: //Hide Menu
                        // Ctrl+Enter hides the toolbar unconditionally. Plain Enter toggles a
                        // manual recording in manual mode (the toggle button's state decides start
                        // or stop), or clears the motion indicator in motion mode.
                        if (Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            HideToolBar(true);
                        }
                        else
                        {
                            if (IsVideoRecordingManualEnabled && IsMediaFlowing)
                            {
                                if (_buttonVideoRec.IsChecked == false)
                                    await StartRecordingAsync();
                                else if (_mediaEngine?.VideoRecorder != null)
                                    await StopRecordingAsync(_mediaEngine.VideoRecorder);
                            }
                            else if (IsMotionDetectionEnabled && IsMediaFlowing)
                            {
                                IsMotionIndicatorEnabled = false;
                                UpdateMotionDetectionIndicator();
                            }
                        }

                        e.Handled = true;
                        break;
                }

                if (MainWindow.IsButtonlikeControl(e.OriginalSource))
                {
                    //no keys for the rest handled if cursor focused on a button etc
                    return;
                }
                if (MainWindow.IsEditableControl(e.OriginalSource))
                {
                    //no keys for the rest handled if cursor focused on an editable control
                    return;
                }

                switch (e.Key)
                {
                    case Key.Space:
                        // e.Handled is not set for Space, so the key still reaches other handlers
                        // after the screenshot.
                        SaveScreenShot();
                        break;
                    case Key.Delete:
                        RemoveCamera();
                        e.Handled = true;
                        break;
                    case Key.Back:
                        GoBack();
                        e.Handled = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        private void ShowProgressRing()
        {
            _ringProgress.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Packs the colour as ARGB with alpha in the top byte. For A=255, R=16, G=32, B=48 the
        /// result is 0xFF102030.
        /// </summary>
        private uint ColorToUInt(Color color)
        {
            return (uint)((color.A << 24) | (color.R << 16) | (color.G << 8) | (color.B));
        }

        #region New Camera Creation

        /// <summary>
        /// The button is disabled while the action runs plus 500 ms, and re-enabled in finally.
        /// Fast double clicks therefore trigger only one navigation. The handlers below follow the
        /// same pattern.
        /// </summary>
        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;

            button.IsEnabled = false;
            
            try
            {
                GoBack();

                //leave some time for oart=ge to be loaded
                await Task.Delay(500);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Also used by the Back key; marks activity before handing navigation to the window.
        /// </summary>
        private void GoBack()
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            ParentWindow.GoBack();
        }

        private async void Playback_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;

            button.IsEnabled = false;

            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                // ChangeFrameAsync is not awaited, so the 500 ms delay starts at once.
                ParentWindow.ChangeFrameAsync(Const.Frames.Archive, _cameraId);
                //leave some time for oart=ge to be loaded
                await Task.Delay(500);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async void EditCamera_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;

            button.IsEnabled = false;

            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                // Opens the camera settings flyout on its "Camera" section; itemChangePath_Click
                // opens the same flyout on "Storage".
                ParentWindow.SwitchCameraSettingsFlyout(_cameraId, "Camera");
                //leave some time for oart=ge to be loaded
                await Task.Delay(500);
            }
            finally
            {
                button.IsEnabled = true;
            }

        }

        /// <summary>
        /// With remote access allowed, opens the window's remote description dialog modally for
        /// this camera. Otherwise shows the dialog that asks for remote access to be enabled.
        /// Errors are logged and the button is re-enabled in every case.
        /// </summary>
        private async void RemoteView_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;

            button.IsEnabled = false;

            try
            {
                if (_cameraProperties != null)
                {
                    if (ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed.GetValueOrDefault())
                    {
                        var imagePath = string.Format(Const.ThumbNailFileMask, _cameraProperties.Id);
                        var remoteWindow = ParentWindow.RemoteDescriptionWindow;
                        remoteWindow.Camera = _cameraProperties;

                        remoteWindow.ShowDialog();
                    }
                    else
                    {
                        ParentWindow.RemoteAccessNeeded_ShowDialog();
                    }
                }
                //leave some time for oart=ge to be loaded
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
            finally
            {
                button.IsEnabled = true;
            }

            return;
        }

        private async void RemoveCamera_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;

            button.IsEnabled = false;
            
            try
            {
                RemoveCamera();

                //leave some time for oart=ge to be loaded
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
            finally
            {
                button.IsEnabled = true;
            }

            return;
        }

        /// <summary>
        /// Reloads the camera's properties and throws if they are gone. It then asks for
        /// confirmation between DialogOpened and DialogClosed. On confirmation it removes the
        /// camera from settings and storage, refreshes the list, switches to the tiles frame and
        /// destroys the engine. Failures after confirmation are logged only. DialogClosed runs for
        /// both answers.
        /// </summary>
        private async void RemoveCamera()
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            var cameraProperties = CameraProperties.GetInstance(_cameraId, true);

            if (cameraProperties == null)
            {
                throw new Exception(string.Format(Properties.Resources.LiveView_CameraProperties_Error, _cameraId));
            }

            //ask user
            ParentWindow.DialogOpened();
            // The await keeps the flow paused until the user answers.
            MessageDialogResult result = await ParentWindow.ShowDialog(Properties.Resources.Archive_DeleteDialog_Title, string.Format(Properties.Resources.Archive_DeleteDialog_Message, cameraProperties.Name));
            if (result == MessageDialogResult.Affirmative)
            {
                try
                {
                    //remove camera from settings
                    await ParentWindow.RemoveCameraFromSettingsAsync(cameraProperties.Id);

                    // The settings entry is removed before the stored properties, and the frame
                    // switch happens before the engine is destroyed.
                    await cameraProperties.RemoveAsync();

                    ParentWindow.UpdateCamerasList();

                    ParentWindow.ChangeFrameAsync(Const.Frames.Tiles);

                    DestroyMediaEngine();
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }
            }            
            ParentWindow.DialogClosed();
        }

        /// <summary>
        /// The decoder is unbound and the events cleared first, so no new frames or callbacks reach
        /// the page while the parts are torn down. The decoder, sound player, recorder and MJPEG
        /// handler are destroyed next, each only if present. The engine is disposed in finally even
        /// when a step above threw.
        /// </summary>
        private void DestroyMediaEngine()
        {
            try
            {
                _mediaEngine.UnbindMediaDecoder();
                _mediaEngine.ClearEvents();

                if (_mediaEngine.MediaStreamDecoder != null)
                {
                    _mediaEngine.MediaStreamDecoder.DestroyStreamDecoding("LiveView.DestroyMediaEngine()");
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
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
            finally
            {
                try
                {
                    _mediaEngine?.Dispose();
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }
            }
        }

        private async void SaveScreenShot_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            e.Handled = true;

            button.IsEnabled = false;
            
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;

                SaveScreenShot();

                //leave some time for oart=ge to be loaded
                await Task.Delay(500);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Only while video flows. It saves the current bitmap with the camera settings and the
        /// current time, and the stored path enables the "show last" item. The frame then flies
        /// toward the screenshot button, and the button icon flashes from the attention colour back
        /// to its normal colour.
        /// </summary>
        private async void SaveScreenShot()
        {
            if (!IsMediaFlowing) return;

            // The save is awaited, so the fly animation starts after the file has been written.
            if (_imageBox.Source is BitmapSource)
                LastScreenPath = await MediaUtils.SaveScreenShotAsync((BitmapSource)_imageBox.Source, _cameraProperties, DateTime.Now, true);

            // TransformToAncestor gives the button's top-left corner in window coordinates; that
            // rectangle is the end point of the fly animation.
            Point buttonPoint = _buttonScreen.TransformToAncestor(ParentWindow).Transform(new Point(0, 0));
            MediaUtils.AnimateScreenShot(this, _mediaGrid, _imageBox, new Rect(buttonPoint.X, buttonPoint.Y, _buttonScreen.ActualWidth, _buttonScreen.ActualHeight),
                CameraRotateAngle, IsCameraReflect);

            if (TryFindResource("ButtonsForeground") is SolidColorBrush rectBrush)
            {
                Color oldColor = rectBrush.Color;

                if (TryFindResource("IconsBrush_Attention") is SolidColorBrush clickBrush)
                {
                    SolidColorBrush newBrush = new SolidColorBrush(clickBrush.Color);
                    _rectScreenShot.Fill = newBrush;
                    // The icon starts in the attention colour and AnimateFill fades it back to the
                    // normal ButtonsForeground colour over BUTTON_ANIMATION_DELAY ms.
                    MediaUtils.AnimateFill(_rectScreenShot, oldColor, TimeSpan.FromMilliseconds(Const.BUTTON_ANIMATION_DELAY));
                }
            }
        }

        #endregion

        /// <summary>
        /// Only a real change of position counts as activity; a MouseMove that reports the same
        /// position as the last one is ignored.
        /// </summary>
        private void Page_MouseMove(object sender, MouseEventArgs e)
        {
            if (oldMouseLocation != e.GetPosition(ParentWindow))
            {
                Page_MouseEvent(sender, e);
            }

            oldMouseLocation = e.GetPosition(ParentWindow);
        }

        private void Page_MouseDown(object sender, MouseEventArgs e)
        {
            Page_MouseEvent(sender, e);
        }

        /// <summary>
        /// Any mouse activity resets the idle time and shows both bars, which restarts their hide
        /// countdowns.
        /// </summary>
        private void Page_MouseEvent(object sender, MouseEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            ShowToolBar();
            ShowPTZBar();
        }

        #region ToolsBar

        /// <summary>
        /// Returns early while video flows, the bar is shown and its countdown is running.
        /// Otherwise it restores the cursor and animates the bar in if it is not at full height. It
        /// then restarts the countdown from zero, because Stop followed by Start resets a
        /// DispatcherTimer. While video is not flowing, every call restarts the countdown.
        /// </summary>
        private void ShowToolBar()
        {
            if (_mediaEngine != null && _mediaEngine.IsMediaFlowing && !_isToolbarHidden && _dispatcherToolbar.IsEnabled)
            {
                return;
            }

            //showing toolbar
            Mouse.OverrideCursor = null; //show cursor                 
            // A height below MaxHeight means the bar is hidden or still animating, so only then is
            // the show storyboard run and the title shown.
            if (_tileBar.Height < _tileBar.MaxHeight)
            {
                _storyBoardHideToolbar.Stop();
                _isToolbarHidden = false;
                _storyBoardShowToolbar.Begin();
                ParentWindow.ShowTitle(true);
            }
            if (_dispatcherToolbar.IsEnabled)
            {
                _dispatcherToolbar.Stop();
                _dispatcherToolbar.IsEnabled = false;
            }
            _dispatcherToolbar.IsEnabled = true;
            _dispatcherToolbar.Start();
        }

        /// <summary>
        /// One-shot behaviour: the timer stops itself; HideToolBar then either hides the bars or
        /// starts the timer again.
        /// </summary>
        private void dispatcherToolbarTimer_Tick(object sender, EventArgs e)
        {
            _dispatcherToolbar.Stop();
            _dispatcherToolbar.IsEnabled = false;

            if (_isLeaving) return;

            HideToolBar();
        }

        private void HideToolBar()
        {
            HideToolBar(false);
        }
        
        /// <summary>
        /// Hides the title, toolbar and PTZ bar when unconditional, or when all of these hold: the
        /// mouse is not over the bar, no drop-down is open, video flows or the camera is disabled,
        /// and the settings flyout is closed. Otherwise it keeps the bars shown and restarts the
        /// countdown, so the check repeats every TOOLBAR_DELAY seconds. An enabled camera that is
        /// still connecting therefore keeps its toolbar.
        /// </summary>
        private void HideToolBar(bool unconditionalHide)
        {            
            if (unconditionalHide || 
                    !_tileBar.IsMouseOver && 
                    (_dropDownButton == null || !_dropDownButton.IsExpanded) && 
                (IsMediaFlowing || !_cameraProperties.IsEnabled) &&
                !ParentWindow.IsSettingsFlyoutOpen 
                )
            {                
                //hiding toolbar

                ParentWindow.ShowTitle(false, unconditionalHide);
                // unconditionalHide doubles as fastAction, so a forced hide skips the animation.
                ShowToolbar(false, unconditionalHide);
                ShowPTZBar(false, unconditionalHide);
            }
            else
            {
                //showing continued

                if (_tileBar.Height < _tileBar.MaxHeight)
                {
                    ParentWindow.ShowTitle(true, unconditionalHide);
                    ShowToolbar(true, unconditionalHide);
                    ShowPTZBar(true, unconditionalHide);
                }

                // The countdown is restarted, so the hide conditions are checked again after
                // TOOLBAR_DELAY seconds.
                _dispatcherToolbar.IsEnabled = true;
                _dispatcherToolbar.Start();
            }
        }

        /// <summary>
        /// Before starting one direction, the opposite storyboard is moved to its end with
        /// SkipToFill, so the new animation starts from that storyboard's final values. fastAction
        /// jumps the new storyboard to its end as well, which makes the change instant.
        /// </summary>
        public void ShowToolbar(bool show, bool fastAction = false)
        {
            if (show)
            {
                //showing toolbar
                _storyBoardHideToolbar.SkipToFill();
                _storyBoardShowToolbar.Begin();
                if (fastAction)
                {
                    _storyBoardShowToolbar.SkipToFill();
                }
                _isToolbarHidden = false;
            }
            else
            {
                //hiding toolbar
                _storyBoardShowToolbar.SkipToFill();
                _storyBoardHideToolbar.Begin();
                if (fastAction)
                {
                    _storyBoardHideToolbar.SkipToFill();
                }
                _isToolbarHidden = true;

            }
        }

        /// <summary>
        /// Same scheme as ShowToolbar for the PTZ bar, and a no-op until InitPTZbarAnimation has
        /// run.
        /// </summary>
        public void ShowPTZBar(bool show, bool fastAction = false)
        {
            if (_dispatcherPTZbar == null) return; //initialized only after onvif creation raised

            if (show)
            {
                _storyBoardHidePTZbar.SkipToFill();
                _storyBoardShowPTZbar.Begin();
                if (fastAction)
                {
                    _storyBoardShowPTZbar.SkipToFill();
                }
                _isPTZbarHidden = false;
            }
            else
            {
                _storyBoardShowPTZbar.SkipToFill();
                _storyBoardHidePTZbar.Begin();
                if (fastAction)
                {
                    _storyBoardHidePTZbar.SkipToFill();
                }
                _isPTZbarHidden = true;
            }
        }

        /// <summary>
        /// Same early-return and countdown-restart rules as ShowToolBar. The bar is slid in only
        /// while video flows and only when its negative right margin shows it is off screen.
        /// </summary>
        private void ShowPTZBar()
        {
            if (_dispatcherPTZbar == null) return; //initialized only after onvif creation raised

            if (_mediaEngine.IsMediaFlowing && !_isPTZbarHidden && _dispatcherPTZbar.IsEnabled)
            {
                return;
            }

            //showing toolbar
            Mouse.OverrideCursor = null; //show cursor     
            if (_ctrlPTZ.Margin.Right < 0 && _mediaEngine.IsMediaFlowing)
            {
                _storyBoardHidePTZbar.Stop();
                _isPTZbarHidden = false;
                _storyBoardShowPTZbar.Begin();

            }
            if (_dispatcherPTZbar.IsEnabled)
            {
                _dispatcherPTZbar.Stop();
                _dispatcherPTZbar.IsEnabled = false;
            }
            _dispatcherPTZbar.IsEnabled = true;
            _dispatcherPTZbar.Start();
        }

        /// <summary>
        /// Hides the PTZ bar unless the mouse is over it or video is not flowing. In those cases it
        /// slides the bar back in if it is off screen and restarts the countdown.
        /// </summary>
        private void dispatcherPTZbarTimer_Tick(object sender, EventArgs e)
        {

            if (_dispatcherPTZbar == null)
            {
                return; //initialized only after onvif creation raised
            }

            _dispatcherPTZbar.Stop();
            _dispatcherPTZbar.IsEnabled = false;

            if (_isLeaving) return;

            if (!_ctrlPTZ.IsMouseOver && IsMediaFlowing)
            {                
                _storyBoardHidePTZbar.Begin();
                _isPTZbarHidden = true;
            }
            else
            {
                if (_ctrlPTZ.Margin.Right < 0 && _mediaEngine.IsMediaFlowing)
                {
                    _storyBoardHidePTZbar.Stop();
                    _storyBoardShowPTZbar.Begin();
                    _isPTZbarHidden = false;
                }

                _dispatcherPTZbar.IsEnabled = true;
                _dispatcherPTZbar.Start();
            }
        }

        #endregion

        /// <summary>
        /// Both Unloaded and the window's Closing call PrepareToLeavePage; this flag makes the
        /// teardown run once.
        /// </summary>
        private bool _isPreparingToLeave;

        /// <summary>
        /// Sets the leave flags first so in-flight frame, timer and scheduler callbacks stop
        /// acting. It then stops timers and storyboards, unhooks volume and scheduler handlers, and
        /// stops any running recording. After that it unbinds the decoder, clears engine events,
        /// releases the bitmap and PTZ control, cancels the start worker and removes every
        /// main-window subscription. Callers do not wait: the method returns to them at the
        /// recording await, and the rest runs after the stop completes.
        /// </summary>
        private async void PrepareToLeavePage()
        {
            var swUi = Stopwatch.StartNew();
            try
            {
                if(_isPreparingToLeave){ return; }

                _isPreparingToLeave = true;

                _isLeaving = true;

                if (_dispatcherToolbar != null)
                {
                    _dispatcherToolbar.Stop();
                    _dispatcherToolbar.IsEnabled = false;
                }
                if (_dispatcherPTZbar != null)
                {
                    _dispatcherPTZbar.Stop();
                    _dispatcherPTZbar.IsEnabled = false;
                }
                _storyBoardHideToolbar?.Stop();
                _storyBoardShowToolbar?.Stop();
                _storyBoardHidePTZbar?.Stop();
                if (_storyBoardShowPTZbar != null)
                {
                    _storyBoardShowPTZbar.Stop();
                    _storyBoardShowPTZbar.Completed -= _storyBoardShowPTZbar_Completed;
                }
                Mouse.OverrideCursor = null; //show cursor

                if (_soundVolume != null) _soundVolume.VolumeChanged -= SoundVolume_VolumeChanged;
                if (_cameraScheduler != null)
                {
                    _cameraScheduler.TimeToStartRecord -= _cameraScheduler_TimeToStartRecord;
                    _cameraScheduler.TimeToEndRecord -= _cameraScheduler_TimeToEndRecord;
                }

                //stop recording
                if (_mediaEngine != null && _mediaEngine.IsVideoRecordOn) await StopRecordingAsync(_mediaEngine.VideoRecorder);
                // Recording is stopped before the decoder is unbound, so the recorder finishes
                // while the engine still has its source.
                if (_mediaEngine != null)
                {
                    _mediaEngine.UnbindMediaDecoder(); //remove source of bitmap first
                    _mediaEngine.ClearEvents();
                }
                
                _imageBox.Source = null;
                _writeableBitmap = null;
                // Clearing the content drops the page's reference to the PtzControl and through it
                // the ONVIF engine.
                _ctrlPTZ.Content = null; //for onvif to be disposed
                
                // CancelAsync only sets the worker's cancellation flag; a result that still
                // arrives is discarded by the completion handler's _isLeaving check.
                if (_startStreamBackgroundWorker != null && _startStreamBackgroundWorker.IsBusy) _startStreamBackgroundWorker.CancelAsync();
                
                if (ParentWindow != null)
                {
                    ParentWindow.AppearanceSettingsChanged -= ParentWindow_AppearanceSettingsChanged;
                    ParentWindow.MotionSensitiveAdjustModeSwitched -= ParentWindow_MotionSensitiveAdjustModeSwitched;
                    ParentWindow.MotionSensitiveValueChanged -= ParentWindow_MotionSensitiveValueChanged;
                    ParentWindow.MotionAreaChanged -= ParentWindow_MotionAreaChanged;
                    ParentWindow.FlyoutsStatusChanged -= ParentWindow_FlyoutsStatusChanged;
                    ParentWindow.CameraConnectionPropertiesChanged -= ParentWindow_CameraConnectionPropertiesChanged;
                    ParentWindow.PreviewKeyDown -= LiveView_KeyDown;
                    ParentWindow.SwitchToolbarVisibility -= ParentWindow_SwitchToolbarVisibility;
                    ParentWindow.ExecutedCtrlC -= CommandBinding_Executed_Ctrl_C;
                    ParentWindow.ExecutedCtrlS -= CommandBinding_Executed_Ctrl_S;
                    ParentWindow.Closing -= ParentWindow_Closing;
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
            finally
            {
                // Logs how long the teardown took, including the wait for the recording stop.
                Monitoring.Logger.Info("[NAV] LiveView.PrepareToLeavePage: " + swUi.ElapsedMilliseconds + " ms");
            }
        }

        #region Thumbs

        /// <summary>
        /// The worker thread only marshals back to the dispatcher, because _imageBox.Source belongs
        /// to the UI thread. RunWorkerAsync returns at once, and the save itself runs on the UI
        /// thread when the dispatcher reaches it.
        /// </summary>
        private void SaveThumb()
        {
            var bw = new BackgroundWorker();
            bw.DoWork += (object obj, DoWorkEventArgs args) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_imageBox.Source as BitmapSource != null)
                    {
                        try
                        {
                            MediaUtils.SaveThumbImage((BitmapSource)_imageBox.Source, _cameraProperties.Id);
                            Monitoring.Logger.Error("'" + CameraName + "' resolution: " + ((BitmapSource)_imageBox.Source).Width + " X " + ((BitmapSource)_imageBox.Source).Height);
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Logger.Error(ex);
                        }
                    }
                }, DispatcherPriority.Normal);
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// OnLoad reads the whole file during EndInit, so the file is not kept open.
        /// IgnoreImageCache forces a fresh read, so a thumbnail rewritten by SaveThumb is not
        /// served from the cache. Returns null when there is no file or loading fails.
        /// </summary>
        private BitmapImage GetThumb()
        {
            try
            {
                if (ImagePath != null)
                {

                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmapImage.UriSource = new Uri(ImagePath);
                    bitmapImage.EndInit();

                    return bitmapImage;
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Formats Const.ThumbNailFileMask with the camera id and checks the file on every access;
        /// null means no thumbnail has been saved yet.
        /// </summary>
        public string ImagePath
        {
            get
            {
                var path = string.Format(Const.ThumbNailFileMask, _cameraId);
                if (new FileInfo(path).Exists)
                {
                    return path;
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion ThumbImage

        /// <summary>
        /// False for a disabled camera or a missing engine; otherwise the engine's own flag, which
        /// UpdateUIState sets on the first drawn frame.
        /// </summary>
        public bool IsMediaFlowing
        {
            get
            {
                if (_cameraProperties.IsEnabled && _mediaEngine != null)
                {
                    return _mediaEngine.IsMediaFlowing;
                }
                return false;
            }
        }
        
        /// <summary>
        /// EnablePtzControls runs first, synchronously on the dispatcher. The rest is queued at
        /// Normal priority: sound setup, bound flags, contour state and motion areas.
        /// </summary>
        private async void MediaEngine_FirstFrameShown(object sender, EventArgs args)
        {
            EnablePtzControls();
            
            await Application.Current.Dispatcher.InvokeAsync((Action)(() =>
            {
                // Check if sound is available after stream starts
                if (_mediaEngine.SoundStreamPlayer != null)
                {
                    // The slider is set from the engine's 0 to 1 volume before VolumeChanged is
                    // subscribed. This first assignment therefore does not call
                    // SoundVolume_VolumeChanged or rewrite the saved setting.
                    SwitchSound(true);
                    _soundVolume.Value = _mediaEngine.SoundVolume * (float)_soundVolume.Maximum;
                    _soundVolume.VolumeChanged += SoundVolume_VolumeChanged;
                }

                NotifyPropertyChanged("IsFirstFrameShown");
                NotifyPropertyChanged("IsSoundEnabled");
                NotifyPropertyChanged("IsStreamToCloudEnabled");
                NotifyPropertyChanged("StreamToCloudColor");
                NotifyPropertyChanged("MotionDetectedAreasVisibility");

                UpdateMotionDetectedContours();

                if (_canvasMotionAreas != null && _cameraProperties != null && _cameraProperties.MotionAreasList != null)
                {
                    SetMotionDetectedAreas(_cameraProperties.MotionAreasList);
                    // Areas are redrawn in stored canvas coordinates and then scaled by the
                    // inverse of GetOriginalSizeMultiplier to fit the current image size.
                    UpdateAreas((float)(1.0 / GetOriginalSizeMultiplier()));
                }

            }), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Synchronous Invoke, so the buttons are updated when the call returns. A non-null
        /// _dispatcherPTZbar shows the PTZ bar was built; the buttons are enabled only while video
        /// flows.
        /// </summary>
        private void EnablePtzControls()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_dispatcherPTZbar != null) //UI is still alive
                {
                    if (_ctrlPTZ.Content is Control.PtzControl ptz)
                    {
                        ptz.EnablePTZButtons(IsMediaFlowing);
                    }
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Sound needs flowing video, an RTSP or ONVIF stream, at least one stored audio track and
        /// an available audio device.
        /// </summary>
        public bool IsSoundEnabled
        {
            get
            {
                return _cameraProperties.IsEnabled &&
                    _mediaEngine != null && 
                    _mediaEngine.IsMediaFlowing &&
                    (_cameraProperties.StreamMode == Const.StreamMode.RTSP || _cameraProperties.StreamMode == Const.StreamMode.ONVIF) &&
                    _cameraProperties.AudioTracksCounter > 0 && MediaUtils.IsAudioDeviceAvailable;
            }
        }

        public string LastScreenPath
        {
            get
            {
                return _lastScreenPath;
            }
            set
            {
                _lastScreenPath = value;
                NotifyPropertyChanged("IsLastScreenEnabled");
            }
        }

        public bool IsLastScreenEnabled
        {
            get { return (_lastScreenPath != null); }
        }

        /// <summary>
        /// Marks the record path as unreachable, which shows the change-path item and hides the
        /// folder items. It then warns, and finally stops any recording. In motion mode the warning
        /// is limited to once per successful recording start; in other modes it appears on every
        /// event.
        /// </summary>
        private async void RecordPathUnaccessable(object sender, GeneralEventArgs args)
        {
            IsRecordUnaccessable = true;

            if (_cameraProperties.RecordingMode != Const.RecordingMode.MOTION_DETECTION || _isFolderWarningShown == false)
            {
                _isFolderWarningShown = true;

                var videoRecPath = args.ObjectValue as DirectoryInfo;
                if (ParentWindow != null)
                {
                    ParentWindow.ShowWarning(string.Format(Properties.Resources.LiveView_RecordPathNotFound_Warning, videoRecPath?.FullName ?? "null"));
                }
            }
            if (_mediaEngine != null && _mediaEngine.VideoRecorder != null)
            {
                await StopRecordingAsync(_mediaEngine.VideoRecorder);
            }
        }

        /// <summary>
        /// Re-invokes itself on the page dispatcher when raised from another thread. Old polygons
        /// are cleared on each event even when contours are hidden. Each contour point is scaled by
        /// the displayed-to-source height ratio and shifted by half the gap between the canvas and
        /// the image.
        /// </summary>
        private void MotionDetectionContoursAppeared(object sender, MotionContoursEventArgs args)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => MotionDetectionContoursAppeared(sender, args)));
                return;
            }

            try
            {
                if (_canvasMotionRects == null || _imageBox == null || _imageBox.Source == null) return;

                _canvasMotionRects.Children.Clear();

                if (!ShowContours || _imageBox.Source == null) return;

                List<ContourInfo> contours = args.Contours;
                // Only the height ratio is used, since the image keeps its aspect ratio. Example:
                // a 1280x720 source shown as 960x540 in a 1200x540 canvas gives 0.75, and point
                // (100, 200) maps to (75 + 120, 150 + 0) = (195, 150).
                var _ratioHeight = _imageBox.ActualHeight / ((WriteableBitmap)_imageBox.Source).PixelHeight;

                foreach (var countor in contours)
                {
                    var dp = countor.DrawingPolygon;
                    var isDetected = countor.IsMotionDetected;
                    // Contours that detected motion get the attention border and a 0.4-opacity
                    // fill; the others get the normal colour at 0.2 opacity.
                    Polygon cP = new Polygon
                    {
                        Stroke = isDetected ? new SolidColorBrush() { Color = Const.COLOR_MOTION_DETECTED_POLYGON_ATTENTION_BORDER } : new SolidColorBrush() { Color = Const.COLOR_MOTION_DETECTED_POLYGON },
                        StrokeThickness = 1,
                        Fill = isDetected ? (new SolidColorBrush() { Color = Const.COLOR_MOTION_DETECTED_POLYGON_ATTENTION_FILL, Opacity = 0.4 }) : (new SolidColorBrush() { Color = Const.COLOR_MOTION_DETECTED_POLYGON, Opacity = 0.2 })
                    };

                    PointCollection myPointCollection = new PointCollection();
                    foreach (var point in dp)
                    {
                        myPointCollection.Add(new Point(
                            (double)point.X * _ratioHeight + (_canvasMotionRects.ActualWidth - _imageBox.ActualWidth) / 2,
                            (double)point.Y * _ratioHeight + (_canvasMotionRects.ActualHeight - _imageBox.ActualHeight) / 2
                            ));
                    }
                    cP.Points = myPointCollection;
                    _canvasMotionRects.Children.Add(cP);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Sizes the sensitivity box as a fraction of the displayed image, using the engine's
        /// temporary value while one is active. With sensitivity 0.25 and an 800x450 image the box
        /// is 200x112.5. In adjust mode it sits inside the image's right edge, 5 units in;
        /// otherwise it is centred.
        /// </summary>
        private void UpdateViewboxMotionSensitive()
        {
            try
            {
                if (_viewboxMotionSensitive == null || _imageBox == null || _imageBox.Source == null || _mediaEngine == null) return;
                float viewSensitivity = _cameraProperties.RecordingMotionSensitivity;
                if (_mediaEngine.IsTempSensitivity)
                {
                    viewSensitivity = _mediaEngine.TempSensitivity;
                }
                _viewboxMotionSensitive.Width = viewSensitivity * _imageBox.ActualWidth;
                _viewboxMotionSensitive.Height = viewSensitivity * _imageBox.ActualHeight;

                if (ParentWindow.IsMotionDetectionAdjustMode)
                {
                    _viewboxMotionSensitive.HorizontalAlignment = HorizontalAlignment.Right;
                    // The margin is half the horizontal gap between the canvas and the image plus
                    // 5, so the box lines up with the image's right edge rather than the canvas's.
                    _viewboxMotionSensitive.Margin = new Thickness(0, 0, (_canvasMotionRects.ActualWidth - _imageBox.ActualWidth) / 2 + 5, 0);
                }
                else
                {
                    _viewboxMotionSensitive.HorizontalAlignment = HorizontalAlignment.Center;
                    _viewboxMotionSensitive.Margin = new Thickness(0);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Replaces every polygon on the areas canvas. AddPolygon creates new Polygon objects and
        /// copies the points, so later rescaling never changes the stored list.
        /// </summary>
        private void SetMotionDetectedAreas(IList<Polygon> motionAreasList)
        {
            try
            {
                if (_canvasMotionAreas == null || motionAreasList == null) return;

                // Cleared first so repeated calls do not stack copies of the same areas.
                _canvasMotionAreas.Children.Clear();

                //create borders related to the source picture size
                foreach (var area in motionAreasList)
                {
                    AddPolygon(area.Points);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Copies each point into a fresh Polygon, adds it to the areas canvas at Z-index 1 and
        /// returns it.
        /// </summary>
        Polygon AddPolygon(PointCollection points)
        {
            Polygon polygon = new Polygon();

            foreach (var point in points)
            {
                Point point2 = new Point(point.X, point.Y);
                polygon.Points.Add(point2);
            }
            polygon.FillRule = FillRule.Nonzero;
            polygon.Fill = new SolidColorBrush(Color.FromArgb(180, 231, 80, 90));
            polygon.Stroke = Brushes.Red;
            polygon.StrokeThickness = 2;
            polygon.Opacity = 0.3;

            _canvasMotionAreas.Children.Add(polygon);
            Panel.SetZIndex(polygon, 1);

            return polygon;
        }

        /// <summary>
        /// Scales every Polygon on the areas canvas by multiplier; other children are skipped.
        /// </summary>
        void UpdateAreas(double multiplier)
        {
            foreach (var area in _canvasMotionAreas.Children)
            {
                if (area is Polygon)
                {
                    ResizePolygon((Polygon)area, multiplier);
                }
            }
        }

        /// <summary>
        /// Positions are multiplied, so successive calls compound: a width change from 800 to 1000
        /// gives 1.25, moving (40, 80) to (50, 100). The stroke thickness is set to 2 times
        /// multiplier, which does not compound.
        /// </summary>
        void ResizePolygon(Polygon polygon, double multiplier)
        {
            PointCollection points2 = new PointCollection();
            //create new points
            foreach (var point in polygon.Points)
            {
                points2.Add(new Point(point.X * multiplier, point.Y * multiplier));
            }

            polygon.StrokeThickness = 2 * multiplier;
            polygon.Stroke = Brushes.Red;

            polygon.Points.Clear();
            //set polygonnew points
            polygon.Points = points2;
        }

        /// <summary>
        /// Stored on the engine, so it reads false when there is no engine. The setter raises
        /// change notifications for the flag and for RecordUnaccessableVisibility.
        /// </summary>
        public bool IsRecordUnaccessable
        {
            get
            {
                return _mediaEngine != null && _mediaEngine.IsRecordUnaccessable;
            }
            set
            {
                if (_mediaEngine != null) _mediaEngine.IsRecordUnaccessable = value;
                NotifyPropertyChanged("IsRecordUnaccessable");
                NotifyPropertyChanged("RecordUnaccessableVisibility");
            }
        }

        public Visibility RecordUnaccessableVisibility
        {
            get
            {
                return (IsRecordUnaccessable ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        public Visibility ShowRecordVisibility
        {
            get
            {
                return (IsRecordUnaccessable ? Visibility.Collapsed : Visibility.Visible);
            }
        }

        public Visibility ViewboxMotionSensitiveVisibility
        {
            get
            {
                // Shown only when video flows, the image is visible and contours are enabled.
                return IsMediaFlowing && _imageBox.Visibility == Visibility.Visible && _mediaEngine != null && ShowContours ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility MotionDetectedAreasVisibility
        {
            get
            {
                // Also needs at least one polygon on the areas canvas.
                return IsMediaFlowing && _imageBox.Visibility == Visibility.Visible && _mediaEngine != null && ShowContours && _canvasMotionAreas.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds new items on each read. "Show last" gets its initial enabled state here and is
        /// bound to IsLastScreenEnabled on Loaded, so a later screenshot enables it.
        /// </summary>
        public MenuItem[] SplitButtonMenuItems_ScreenShots
        {
            get
            {
                var itemScreenShotFolder = new MenuItem()
                {
                    Header = Properties.Resources.Archive_ScreenShots_ItemFolder,
                    FontSize = 12,
                    Padding = new Thickness(5, 5, 5, 0),
                    Icon = (Rectangle)TryFindResource("_iconFolderImages"),
                    Cursor = Cursors.Hand
                };
                itemScreenShotFolder.Click += itemScreenShotFolder_Click;

                var itemEventFolder = new MenuItem()
                {
                    Header = Properties.Resources.Archive_Events_ItemFolder,
                    FontSize = 12,
                    Padding = new Thickness(5, 5, 5, 0),
                    Icon = (Rectangle)TryFindResource("_iconFolderEvents"),
                    Cursor = Cursors.Hand
                };
                itemEventFolder.Click += itemEventsFolder_Click;

                var itemShowLast = new MenuItem()
                {
                    Header = Properties.Resources.Archive_ScreenShots_ItemView,
                    FontSize = 12,
                    Padding = new Thickness(5),
                    Icon = (Rectangle)TryFindResource("_iconImage"),
                    Cursor = Cursors.Hand
                };
                itemShowLast.Click += itemShowLast_Click;
                // Set once here so the item has the right state before Loaded adds the binding.
                itemShowLast.IsEnabled = IsLastScreenEnabled;
                itemShowLast.Loaded += ItemShowLast_Loaded;
                
                return new MenuItem[] { itemScreenShotFolder, itemEventFolder, itemShowLast };
            }
        }

        private void ItemShowLast_Loaded(object sender, RoutedEventArgs e)
        {
            var s = sender as MenuItem;
            s.SetBinding(MenuItem.IsEnabledProperty, "IsLastScreenEnabled");
        }

        /// <summary>
        /// New items on each read. The folder and recordings items are visible while the record
        /// path is reachable, and the change-path item only while it is not; Loaded replaces these
        /// one-time values with bindings.
        /// </summary>
        public MenuItem[] SplitButtonMenuItems_Recordings
        {
            get
            {
                var itemVideoFolder = new MenuItem()
                {
                    Header = Properties.Resources.LiveView_OpenVideoFolder_Item,
                    FontSize = 12,
                    Padding = new Thickness(5, 5, 5, 0),
                    Icon = (Rectangle)TryFindResource("_iconFolderVideo")
                };
                itemVideoFolder.Click += itemVideoFolder_Click;

                var itemShowRecordings = new MenuItem()
                {
                    Header = Properties.Resources.LiveView_ViewRecordings_Item,
                    FontSize = 12,
                    Padding = new Thickness(5),
                    Icon = (Rectangle)TryFindResource("_iconVideo")
                };
                itemShowRecordings.Click += ItemShowRecordings_Click;

                var itemChangePath = new MenuItem()
                {
                    Header = Properties.Resources.LiveView_ChangePath_Item,
                    FontSize = 12,
                    Padding = new Thickness(5),
                    Icon = (Rectangle)TryFindResource("_iconChangePath")
                };
                itemChangePath.Click += itemChangePath_Click;

                itemVideoFolder.Visibility = ShowRecordVisibility;
                itemVideoFolder.Loaded += itemFolder_Loaded;

                itemShowRecordings.Visibility = ShowRecordVisibility;
                itemShowRecordings.Loaded += itemShowRecordings_Loaded;

                itemChangePath.Visibility = RecordUnaccessableVisibility;
                itemChangePath.Loaded += itemChangePath_Loaded;

                return new MenuItem[] { itemVideoFolder, itemShowRecordings, itemChangePath };
            }
        }

        private void itemShowRecordings_Loaded(object sender, RoutedEventArgs e)
        {
            var s = sender as MenuItem;
            s.SetBinding(MenuItem.VisibilityProperty, "ShowRecordVisibility");
        }

        private void itemFolder_Loaded(object sender, RoutedEventArgs e)
        {
            var s = sender as MenuItem;
            s.SetBinding(MenuItem.VisibilityProperty, "ShowRecordVisibility");
        }

        private void itemChangePath_Loaded(object sender, RoutedEventArgs e)
        {
            var s = sender as MenuItem;
            s.SetBinding(MenuItem.VisibilityProperty, "RecordUnaccessableVisibility");
        }

        private void itemChangePath_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            ParentWindow.SwitchCameraSettingsFlyout(_cameraId, "Storage");
        }

        /// <summary>
        /// Reuses Playback_Click, which opens the archive frame only when sender is a Button.
        /// </summary>
        private void ItemShowRecordings_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            Playback_Click(sender, e);
        }

        /// <summary>
        /// The setter raises CameraName so the bound title updates when the disconnected suffix is
        /// added or removed.
        /// </summary>
        public string CameraName
        {
            get { return _cameraName; }
            set
            {
                _cameraName = value;
                NotifyPropertyChanged("CameraName");
            }
        }

        /// <summary>
        /// Opens the screenshot folder through the shell when it exists; otherwise warns, showing
        /// "null" when no path could be resolved.
        /// </summary>
        private async void itemScreenShotFolder_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            var screenShotPath = await MediaUtils.GetScreenShotPath(_cameraProperties);
            if (screenShotPath != null && screenShotPath.Exists)
            {
                Process.Start(new ProcessStartInfo(screenShotPath.FullName) { UseShellExecute = true });
            }
            else
            {
                ParentWindow.ShowWarning(string.Format(Properties.Resources.Archive_PathNotFound_Warning, screenShotPath?.FullName ?? "null"));
            }
        }

        private async void itemEventsFolder_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            
            var eventsPath = await MediaUtils.GetEventImagesPathAsync(_cameraProperties);
            if (eventsPath != null && eventsPath.Exists)
            {
                Process.Start(new ProcessStartInfo(eventsPath.FullName) { UseShellExecute = true });
            }
            else
            {
                ParentWindow.ShowWarning(string.Format(Properties.Resources.Archive_PathNotFound_Warning, eventsPath?.FullName ?? "null"));
            }
        }

        /// <summary>
        /// The file is checked again, since it may have been removed after the screenshot was
        /// saved.
        /// </summary>
        private void itemShowLast_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            if (LastScreenPath != null && new FileInfo(LastScreenPath).Exists)
            {
                Process.Start(new ProcessStartInfo(LastScreenPath) { UseShellExecute = true });
            }
            else
            {
                ParentWindow.ShowWarning(string.Format(Properties.Resources.LiveView_FileNotFound_Warning, LastScreenPath));
            }
        }

        /// <summary>
        /// A missing video folder also marks the record path unreachable, which switches the menu
        /// to the change-path item.
        /// </summary>
        private async void itemVideoFolder_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            var videoPath = await MediaUtils.GetVideoRecordingPathAsync(_cameraProperties);
            if (videoPath != null && videoPath.Exists)
            {
                Process.Start(new ProcessStartInfo(videoPath.FullName) { UseShellExecute = true });
            }
            else
            {
                IsRecordUnaccessable = true;
                ParentWindow.ShowWarning(string.Format(Properties.Resources.Archive_PathNotFound_Warning, videoPath?.FullName ?? "null"));
            }
        }

        /// <summary>
        /// Returns the main window only on the UI thread and null elsewhere. Code on worker threads
        /// therefore cannot reach the window through this property.
        /// </summary>
        private MainWindow ParentWindow
        {
            get
            {
                if (Application.Current.Dispatcher.CheckAccess()) //UI thread
                {
                    return (MainWindow)Application.Current.MainWindow;
                }
                return null;
            }
        }

        private void _imageBox_MouseLeave(object sender, MouseEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            Mouse.OverrideCursor = null; //show cursor  
        }

        private void _imageBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            // NeedToShow null means toggle and true means fast. Every handler of this window event
            // runs, including this page's ParentWindow_SwitchToolbarVisibility.
            ParentWindow.SwitchToolbarVisibility(this, new IpCameraViewer.Tools.SwitchBarsEventArgs(null, true));
        }

        private void _imageBox_TouchDown(object sender, TouchEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            ParentWindow.SwitchToolbarVisibility(this, new IpCameraViewer.Tools.SwitchBarsEventArgs(null, true));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName) );
            }
        }

        private void DropDownButton_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            // Remembered so HideToolBar keeps the toolbar open while this button's menu is
            // expanded.
            _dropDownButton = (DropDownButton)sender;
            ShowToolBar();
            ShowPTZBar();
        }

        /// <summary>
        /// Ignores unloads within RDP_EVENT_TIMEOUT ms of a session switch, matching Page_Loaded;
        /// otherwise tears the page down.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            //ignore unloading caused by a remote session switch
            if ((DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds < Const.RDP_EVENT_TIMEOUT)
            {
                return;
            }

            PrepareToLeavePage();
        }

        private void ParentWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //if we need to minimize instead of closing the GUI
            if (!ApplicationProperties.AdvancedSettings.SystemTrayOnClose.GetValueOrDefault() || ParentWindow.IsClosedFromSystemTray)
            {
                // Runs when tray-on-close is off or the close comes from the tray; a close that
                // only hides the window to the tray leaves the stream running.
                PrepareToLeavePage();
            }
        }

        #region Recording Methodes-BK Operation

        /// <summary>
        /// A ToggleButton flips IsChecked before raising Click, so in VideoRec_Click true means the
        /// user asked to start.
        /// </summary>
        private async void VideoRec_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Primitives.ToggleButton button)) return;

            e.Handled = true;

            button.IsEnabled = false;

            try
            {
                await VideoRec_Click();

                //leave some time for oart=ge to be loaded
                await Task.Delay(500);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Starts or stops according to the toggle state, then updates the saved recorded-cameras
        /// list for manual mode. A manual start appends "id;", so "" becomes "7;" and then "7;12;".
        /// Unchecking removes the id, and CheckRecordingSettings uses the list to resume a manual
        /// recording later.
        /// </summary>
        private async Task VideoRec_Click()
        {
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;

                if (_buttonVideoRec.IsChecked == true)
                {
                    await StartRecordingAsync();
                }
                else if (_mediaEngine?.VideoRecorder != null)
                {
                    await StopRecordingAsync(_mediaEngine.VideoRecorder);
                }

                // The check reads IsChecked after the start attempt, so the id is stored only when
                // the button is still checked.
                if (_cameraProperties.RecordingMode == Const.RecordingMode.NONE && _buttonVideoRec.IsChecked == true)
                {
                    if (!MediaUtils.IsRecordedCamera(_cameraProperties.Id))
                    {
                        if (Properties.Settings.Default.RecordedCameras.IsNullOrEmpty())
                        {
                            Properties.Settings.Default.RecordedCameras = _cameraProperties.Id + ";";
                        }
                        else
                        {
                            Properties.Settings.Default.RecordedCameras += _cameraProperties.Id + ";";
                        }
                        Properties.Settings.Default.Save();
                    }
                }
                else if (_buttonVideoRec.IsChecked == false)
                {
                    if (MediaUtils.IsRecordedCamera(_cameraProperties.Id))
                    {
                        MediaUtils.RemoveRecordedCamera(_cameraProperties.Id);
                        Properties.Settings.Default.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// WaitAsync(0) returns false at once when another start holds the semaphore, so that call
        /// does nothing. After the schedule and view-only checks it asks the engine to start. On
        /// success it updates the button, tooltip, badge and icon on the dispatcher. The semaphore
        /// is released in finally, including after the early schedule return.
        /// </summary>
        private async Task StartRecordingAsync()
        {
            if (!await _semaphoreRecording.WaitAsync(0))
                return;
            try
            {

                if (_cameraProperties.IsRecordingScheduleSet && !MediaUtils.IsDateTimeAllowed(_cameraProperties.RecordingSchedule, DateTime.Now))
                    return;

                if (!IsViewOnly)
                {
                    Monitoring.Logger.DebugOut("START RECORDING[1]: LiveView.StartRecordingAsync(): " + DateTime.Now.ToLongTimeString());
                    // The REC badge below becomes visible only when the engine reports a started
                    // recording; StopRecordingAsync and StopRecordingOnUi rely on that badge.
                    bool started = await _mediaEngine.StartRecordingAsync();
                    if (started)
                    {
                        await Application.Current.Dispatcher.InvokeAsync((Action)(() =>
                        {
                            _buttonVideoRec.IsChecked = true;
                            // Reset so a later record-path failure in motion mode shows its
                            // warning again.
                            _isFolderWarningShown = false;

                            //animate
                            if (TryFindResource("IconsBrush_Attention") is SolidColorBrush attentionBrush)
                            {
                                _rectVideoRecording.Fill = new SolidColorBrush(Colors.White);
                                MediaUtils.AnimateFill(_rectVideoRecording, attentionBrush.Color, TimeSpan.FromMilliseconds(Const.BUTTON_ANIMATION_DELAY));
                            }

                            if (TryFindResource("IconsBrush_Attention") is SolidColorBrush brush)
                            {
                                _rectVideoRecording.Fill = brush;
                            }

                            _buttonVideo.ToolTip = Properties.Resources.LiveView_StopButtonTooltip;
                            _rectVideoRec.Visibility = Visibility.Visible;
                            // A recording that has started proves the record path is reachable
                            // again.
                            IsRecordUnaccessable = false;
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
                if (ParentWindow != null) ParentWindow.ShowWarning(ex.Message);
            }
            finally
            {
                _semaphoreRecording.Release();
            }

        }

        /// <summary>
        /// Skipped in view-only mode. Otherwise the UI is reset first, then the given recorder is
        /// finished and old records are removed. Stops are not serialized by _semaphoreRecording,
        /// so they can overlap a start.
        /// </summary>
        private async Task StopRecordingAsync(MediaStreamProcessor.VideoRecorder videoRecorderToStop)
        {
            try                
            {                
                // The REC badge is the sign that this page considers recording active; when
                // collapsed, no stop is sent to the engine.
                if (_rectVideoRec.Visibility != Visibility.Collapsed)
                {
                    if (!IsViewOnly)
                    {
                        // The UI is reset before the engine call, so the button shows stopped
                        // while the recorder is still finishing.
                        await StopRecordingOnUi();
                        Monitoring.Logger.DebugOut("FINISH RECORDING[10]: LiveView.StopRecordingAsync: " + DateTime.Now.ToLongTimeString());
                        await _mediaEngine?.FinishRecordingAsync(videoRecorderToStop);
                        await _mediaEngine?.RemoveOldRecordsAsync(); //in async call (avoiding UI delaying)
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
                if (ParentWindow != null) ParentWindow.ShowWarning(ex.Message);
            }
        }

        /// <summary>
        /// The engine stopped recording by itself; only the UI is reset, and the returned task is
        /// not awaited.
        /// </summary>
        private void MediaEngine_RecordingStopped(object sender, EventArgs e)
        {
            try
            {
                StopRecordingOnUi();
                //UI updated above. Can do more if necessary. Note that StopRecordingAsync(IRecorder videoRecorderToStop) is still usable for the whole UI update sequence
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Acts only while the badge shows; resets the toggle, icon colour, tooltip and badge on
        /// the dispatcher.
        /// </summary>
        private async Task StopRecordingOnUi()
        {
            if (_rectVideoRec.Visibility != Visibility.Collapsed)
            {
                await Application.Current.Dispatcher.InvokeAsync((() =>
                {
                    _buttonVideoRec.IsChecked = false;
                    if (TryFindResource("ButtonsForeground") is SolidColorBrush rectBrush)
                    {
                        _rectVideoRecording.Fill = rectBrush;
                    }
                    _buttonVideo.ToolTip = Properties.Resources.LiveView_StartButtonTooltip;
                    _rectVideoRec.Visibility = Visibility.Collapsed;
                }));
            }
        }

        #endregion

        public Visibility EditVisibility
        {
            get
            {
                // The edit button is hidden in user and view-only modes.
                return (ParentWindow.StartupOptions.IsUserMode || ParentWindow.StartupOptions.IsViewOnly) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public Visibility TelegramVisibility
        {
            get
            {
                if (Const.IS_BOT_ENABLED)
                {
                    // Requires Const.IS_BOT_ENABLED. It is hidden in view-only mode, and in user
                    // mode unless remote access is allowed.
                    return !(ParentWindow.StartupOptions.IsViewOnly || (ParentWindow.StartupOptions.IsUserMode && !ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed.GetValueOrDefault())) ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility RemoteViewVisibility
        {
            get
            {
                if (Const.IS_BOT_ENABLED)
                {
                    return (ParentWindow.StartupOptions.IsUserMode || ParentWindow.StartupOptions.IsViewOnly) ? Visibility.Collapsed : Visibility.Visible;
                }
                else
                    return Visibility.Collapsed;
            }
        }


        public Visibility BackVisibility
        {
            get
            { 
                // Hidden only in a restricted mode (view-only or user) when the app was started
                // directly into live or archive view, since there is no page to return to.
                return ((ParentWindow.StartupOptions.IsViewOnly || ParentWindow.StartupOptions.IsUserMode) && 
                    (ParentWindow.StartupOptions.IsLiveView || ParentWindow.StartupOptions.IsArchiveView)) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public float CameraRotateAngle
        {
            get
            {
                return _cameraProperties.RotateAngle;
            }
        }

        /// <summary>
        /// A reflection flips X when the rotation is a multiple of 180 and Y otherwise. Angle 180
        /// gives 180/90 = 2, and 2 % 2 = 0, so X is -1. Angle 90 gives 1, so X is 1 and Y is -1.
        /// </summary>
        public float CameraReflectValueX //should be between -1 and 1
        {

            get
            {
                if (_cameraProperties == null) return 1;
                return (_cameraProperties.IsReflect && CameraRotateAngle / 90 % 2 == 0 ? -1 : 1);
            }
        }

        public float CameraReflectValueY //should be between -1 and 1
        {

            get
            {
                if (_cameraProperties == null) return 0;
                // The float remainder handles angles that are not multiples of 90: 45 gives 0.5 %
                // 2 = 0.5, which counts as the Y case.
                return (_cameraProperties.IsReflect && CameraRotateAngle / 90 % 2 > 0 ? -1 : 1);
            }
        }

        public bool IsCameraReflect
        {

            get
            {
                if (_cameraProperties == null) return false;
                return _cameraProperties.IsReflect;
            }
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRecIconSize(e.NewSize);
            UpdateViewboxMotionSensitive();
        }

        /// <summary>
        /// Scales the motion areas by the new to previous width ratio. On the first layout the
        /// previous width is 0, so the ratio is infinite and replaced by 1. Example: 800 to 1000
        /// gives 1.25.
        /// </summary>
        private void _imageBox_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var fraction = e.NewSize.Width / e.PreviousSize.Width;
            if (double.IsInfinity(fraction)) fraction = 1;

            UpdateAreas(fraction);
        }

        #region Camera Icons Sizing

        /// <summary>
        /// Scales the REC and cloud badges relative to an 800x600 reference, never above 1, using
        /// the smaller of the two ratios. A 640x600 page gives 0.8 and 1.0, so 0.8; a 1920x1080
        /// page gives 2.4 and 1.8, capped at 1.
        /// </summary>
        private void UpdateRecIconSize(Size wnd_size)
        {
            // Calculating scale size
            Size std_size = new Size(800, 600);

            var hRatio = wnd_size.Width / std_size.Width;
            var vRatio = wnd_size.Height / std_size.Height;

            var scale = hRatio < vRatio ? hRatio : vRatio;
            if (scale > 1)
            {
                scale = 1;
            }

            ScaleTransform rectVideoScale = new ScaleTransform((float)scale, (float)scale,
                    _rectVideoRec.Width / 2, _rectVideoRec.Height / 2);
            _rectVideoRec.RenderTransform = rectVideoScale;
            // The margin grows with the scaled height and is truncated to whole units.
            _rectVideoRec.Margin = new Thickness((int)(_rectVideoRec.Height * scale));

            ScaleTransform rectCloudScale = new ScaleTransform((float)scale, (float)scale,
                    _rectStreamToCloud.Width / 2, _rectStreamToCloud.Height / 2);
            _rectStreamToCloud.RenderTransform = rectCloudScale;
            _rectStreamToCloud.Margin = new Thickness((int)(_rectStreamToCloud.Height * scale));
        }

        #endregion

        #region Archive Path Validation

        /// <summary>
        /// Checks the folder on a worker thread, so a slow or offline path does not block the UI.
        /// The completion handler sets IsRecordUnaccessable on the UI thread.
        /// </summary>
        private void CheckArchivePath()
        {
            var bw = new BackgroundWorker();
            bw.DoWork += bwCheckArchivePath_DoWork;
            bw.RunWorkerCompleted += bwCheckArchivePath_RunWorkerCompleted;
            bw.RunWorkerAsync(_cameraProperties.ArchivePath);
        }

        private void bwCheckArchivePath_DoWork(object sender, DoWorkEventArgs e)
        {
            // Starts true, so an empty path or an exception during the check counts as reachable;
            // only a path that is known to be missing reports false.
            var res = true;

            try
            {
                var archivePath = e.Argument as string;
                if (!string.IsNullOrEmpty(archivePath))
                {
                    res = new DirectoryInfo(archivePath).Exists;
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }

            e.Result = res;
        }

        private void bwCheckArchivePath_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result != null)
            {
                IsRecordUnaccessable = !(bool)e.Result;
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Ctrl+C and Ctrl+S are enabled only while an enabled camera shows video.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = IsMediaFlowing && _cameraProperties.IsEnabled;
        }

        /// <summary>
        /// Receives the window's ExecutedCtrlS; e is cast to ExecutedRoutedEventArgs to mark it
        /// handled.
        /// </summary>
        private void CommandBinding_Executed_Ctrl_S(object sender, EventArgs e)
        {
            if (!IsMediaFlowing || !_cameraProperties.IsEnabled)
            {
                return;
            }

            ((ExecutedRoutedEventArgs)e).Handled = true;

            ParentWindow.IdleSinceDateTime = DateTime.Now;
            SaveScreenShot();
        }

        private void CommandBinding_Executed_Ctrl_C(object sender, EventArgs e)
        {
            if (!IsMediaFlowing || !_cameraProperties.IsEnabled)
            {
                return;
            }

            ParentWindow.IdleSinceDateTime = DateTime.Now;

            try
            {
                // The image flashes from 0.2 to full opacity over 300 ms as visual feedback for
                // the copy.
                MediaUtils.AnimateUIElementOpacity(_imageBox, 0.2, 1, new TimeSpan(0, 0, 0, 0, 300));

                if (_imageBox.Source as BitmapSource != null)
                {
                    BitmapSource bitmapSource = _imageBox.Source as BitmapSource;
                    // A rotated camera is copied rotated by RotateAngle through a
                    // TransformedBitmap, so the clipboard image matches the on-screen orientation.
                    if (_cameraProperties.RotateAngle != 0)
                        bitmapSource = new TransformedBitmap(bitmapSource, new RotateTransform(_cameraProperties.RotateAngle));
                    System.Windows.Clipboard.SetImage(bitmapSource);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
        }

        #endregion

        #region Window appearance

        private void ParentWindow_AppearanceSettingsChanged(object sender, EventArgs e)
        {
            if (ParentWindow != null)
            {
                ApplyAppearanceSettings(ParentWindow.DynamicAppearanceSettings.FontName_LiveView,
                    ParentWindow.DynamicAppearanceSettings.FontSize_LiveView,
                    ParentWindow.DynamicAppearanceSettings.IsBold_LiveView,
                    ParentWindow.DynamicAppearanceSettings.IsItalic_LiveView,
                    ParentWindow.DynamicAppearanceSettings.Foreground_LiveView);
            }
        }

        /// <summary>
        /// A missing size, font or style falls back to defaults; bold and italic apply only when
        /// explicitly true.
        /// </summary>
        private void ApplyAppearanceSettings(string fontName, int? fontSize, bool? bold, bool? italic, Color foreground)
        {
            var size = fontSize ?? Const.DEFAULT_LIVE_VIEW_FONT_SIZE;
            _cameraTitle.FontSize = size;
            _cameraTitle.FontFamily = fontName != null ? new FontFamily(fontName) : Const.DEFAULT_LIVE_VIEW_FONT_FAMILY;
            _cameraTitle.FontWeight = (bold == true) ? FontWeights.Bold : FontWeights.Normal;
            _cameraTitle.FontStyle = (italic == true) ? FontStyles.Italic : FontStyles.Normal;
            _cameraTitle.Foreground = new SolidColorBrush(foreground);
        }

        #endregion

        #region Motion adjustment

        /// <summary>
        /// Switching adjust mode, changing sensitivity or changing an area all lead to
        /// MotionSensitiveParametersChanged.
        /// </summary>
        private void ParentWindow_MotionSensitiveAdjustModeSwitched(object sender, EventArgs e)
        {
            MotionSensitiveParametersChanged();
        }

        private void ParentWindow_MotionSensitiveValueChanged(object sender, EventArgs e)
        {
            MotionSensitiveParametersChanged();
        }

        private void ParentWindow_MotionAreaChanged(object sender, EventArgs e)
        {
            MotionSensitiveParametersChanged();
        }

        private void ParentWindow_FlyoutsStatusChanged(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            // Reapplied when the camera settings flyout closes, so saved or discarded edits take
            // effect.
            if (!ParentWindow.IsCameraSettingsFlyoutOpen)
            {
                MotionSensitiveParametersChanged();
            }
        }

        /// <summary>
        /// The sender is a list of camera ids whose connection settings changed. Raised off the UI
        /// thread, it re-invokes itself there. When this camera is in the list, its engine is
        /// destroyed and the page reloads, so a new engine is built from the new properties.
        /// </summary>
        private void ParentWindow_CameraConnectionPropertiesChanged(object cameraIds, EventArgs e)
        {
            Application app = Application.Current;
            if (app == null) return;

            if (app.Dispatcher != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke((Action)(() => ParentWindow_CameraConnectionPropertiesChanged(cameraIds, e)));
                return;
            }
                    
            IList<long> cameraIdsList = (IList<long>)cameraIds;

            // A null or empty list means no camera changed, so nothing is done.
            if (cameraIdsList == null || cameraIdsList.Count == 0) return;

            //camera may initially have been created from the other USER object in list on GUI,
            //so recreate camera on LiveView
            foreach (long id in cameraIdsList)
            {
                if (_cameraId == id)
                {
                    // The engine is destroyed before the reload so the old stream stops before the
                    // new page starts one.
                    DestroyMediaEngine();
                    (app.MainWindow as MainWindow)?.ChangeFrameAsync(Const.Frames.LiveView, _cameraId);

                    break;
                }
            }
        }

        /// <summary>
        /// NeedToShow null means toggle: the bars are shown if the toolbar is currently hidden.
        /// MakeItFast skips the animation.
        /// </summary>
        private void ParentWindow_SwitchToolbarVisibility(object sender, IpCameraViewer.Tools.SwitchBarsEventArgs e)
        {
            var show = false;
            if (!e.NeedToShow.HasValue)
            {
                show = _isToolbarHidden;
            }
            else
            {
                show = e.NeedToShow.Value;
            }

            ShowToolbar(show, e.MakeItFast);

            ShowPTZBar(show, e.MakeItFast);
        }

        /// <summary>
        /// Applied only while video flows: contour visibility, temporary sensitivity, temporary
        /// areas, then the sensitivity box.
        /// </summary>
        private void MotionSensitiveParametersChanged()
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            if (IsMediaFlowing)
            {
                UpdateMotionDetectedContours();

                SwitchTempSensitivity();
                SwitchTempMotionAreas();

                UpdateViewboxMotionSensitive();
            }
        }

        /// <summary>
        /// In adjust mode the engine uses the window's live sensitivity; leaving adjust mode
        /// restores the camera's saved value.
        /// </summary>
        private void SwitchTempSensitivity()
        {
            if (!_cameraProperties.IsEnabled || _mediaEngine == null) return;

            _mediaEngine.IsTempSensitivity = ParentWindow.IsMotionDetectionAdjustMode;
            if (ParentWindow.IsMotionDetectionAdjustMode)
            {
                _mediaEngine.TempSensitivity = ParentWindow.RecordingMotionSensitivity;
            }
            else
            {
                _mediaEngine.TempSensitivity = _cameraProperties.RecordingMotionSensitivity;
            }
        }

        /// <summary>
        /// In adjust mode the engine and the canvas use the window's unsaved areas and canvas size.
        /// Leaving adjust mode reloads the saved properties and takes their areas, so unsaved edits
        /// are dropped. The drawn polygons are then scaled to the current image size.
        /// </summary>
        private void SwitchTempMotionAreas()
        {
            if (!_cameraProperties.IsEnabled || _mediaEngine == null) return;

            _mediaEngine.IsTempMotionAreas = ParentWindow.IsMotionDetectionAdjustMode;
            if (ParentWindow.IsMotionDetectionAdjustMode)
            {
                SetMotionDetectedAreas(ParentWindow.MotionAreasList);
                _mediaEngine.TempMotionAreasList = ParentWindow.MotionAreasList;
                _mediaEngine.TempMotionCanvasSize = ParentWindow.MotionCanvasSize;
            }
            else
            {
                // A fresh instance is read so the areas come from the saved properties, not from
                // this page's copy.
                CameraProperties cp = CameraProperties.GetInstance(_cameraId, true);
                _cameraProperties.MotionAreasList = cp.MotionAreasList;
                SetMotionDetectedAreas(_cameraProperties.MotionAreasList);
                _mediaEngine.TempMotionAreasList = _cameraProperties.MotionAreasList;
                _mediaEngine.TempMotionCanvasSize = _cameraProperties.MotionCanvasSize;
            }

            UpdateAreas((float)(1.0 / GetOriginalSizeMultiplier()));
            NotifyPropertyChanged("MotionDetectedAreasVisibility");
        }

        /// <summary>
        /// Passes the contour switch to the engine, clears old contours, resizes the sensitivity
        /// box and refreshes the two bound visibilities.
        /// </summary>
        private void UpdateMotionDetectedContours()
        {
            if (!_cameraProperties.IsEnabled || _mediaEngine == null) return;

            _mediaEngine.IsShowContours = ShowContours;

            _canvasMotionRects.Children.Clear();
            UpdateViewboxMotionSensitive();

            NotifyPropertyChanged("ViewboxMotionSensitiveVisibility");
            NotifyPropertyChanged("MotionDetectedAreasVisibility");
        }

        private bool ShowContours
        {
            get
            {
                // Needs the UI thread (ParentWindow non-null), a visible image, and either adjust
                // mode or an enabled motion indicator.
                return ParentWindow != null && _imageBox.Visibility == Visibility.Visible && (ParentWindow.IsMotionDetectionAdjustMode || IsMotionIndicatorEnabled);
            }
        }

        private bool IsMotionIndicatorEnabled
        {
            get
            {
                // Hovering enables it independently of the stored flag; the setter changes only
                // the stored flag.
                return _rectMotionDetectionIndicator.IsMouseOver || _isMotionIndicatorEnabled;
            }
            set
            {
                _isMotionIndicatorEnabled = value;
            }
        }

        public bool IsMotionDetectionEnabled
        {
            get
            {
                return _cameraProperties.IsEnabled && _cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION;
            }
        }

        public bool IsVideoRecordingManualEnabled
        {
            get
            {
                // Manual recording applies only when the recording mode is NONE and the app is not
                // view-only.
                return _cameraProperties.RecordingMode == Const.RecordingMode.NONE && !IsViewOnly;
            }
        }

        public bool IsViewOnly
        {
            get
            {
                // False off the UI thread or without startup options, because ParentWindow is then
                // null.
                if (ParentWindow != null && ParentWindow.StartupOptions != null)
                {
                    return ParentWindow.StartupOptions.IsViewOnly;
                }
                else return false;
            }
        }

        private void MotionDetectionIndicator_OnMouseEnter(object sender, MouseEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            UpdateMotionDetectionIndicator();
        }

        private void MotionDetectionIndicator_OnMouseLeave(object sender, MouseEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            // Leaving the indicator also clears the sticky flag, so contours disappear when the
            // mouse moves away.
            _isMotionIndicatorEnabled = false;
            UpdateMotionDetectionIndicator();
        }

        private void UpdateMotionDetectionIndicator()
        {
            UpdateMotionDetectedContours();
            // Orange while the indicator is enabled and light grey otherwise; the contours are
            // updated first.
            _rectMotionDetectionIndicator.Fill = IsMotionIndicatorEnabled ? Brushes.Orange : Brushes.LightGray;
        }
        #endregion

        #region Cloud streaming
        public bool IsStreamToCloudEnabled
        {
            get
            {
                // Needs flowing video, a cloud type other than 0, a URL or key, and an internet
                // connection.
                return IsMediaFlowing && _cameraProperties != null && _cameraProperties.IsEnabled && _cameraProperties.CloudType != 0 &&
                    (!string.IsNullOrEmpty(_cameraProperties.CloudUrl) || !string.IsNullOrEmpty(_cameraProperties.CloudKey)) &&
                    MediaUtils.IsConnectedToInternet();
            }
        }

        public bool IsYoutubeButtonVisible
        {
            get
            {
                return _cameraProperties != null && _cameraProperties.CloudType == Const.CloudType.OLYMPUS && !IsViewOnly;
            }
        }

        public bool IsFacebookButtonVisible
        {
            get
            {
                return _cameraProperties != null && _cameraProperties.CloudType == Const.CloudType.GARMIN && !IsViewOnly;
            }
        }

        public bool IsCustomCloudButtonVisible
        {
            get
            {
                return _cameraProperties != null && _cameraProperties.CloudType == Const.CloudType.SECOCAM && !IsViewOnly;
            }
        }

        public string StreamToCloudColor
        {
            get
            {
                if (_cameraProperties != null)
                {
                    if (_cameraProperties.CloudType == Const.CloudType.OLYMPUS)
                        return "#D91E18";
                    else if (_cameraProperties.CloudType == Const.CloudType.GARMIN)
                        return "#3C5898";
                    else if (_cameraProperties.CloudType == Const.CloudType.SECOCAM)
                        return "#32C5D2";
                }
                return "#00000000";
            }
        }

        public int StreamToCloudRectHeight
        {
            get
            {
                if (_cameraProperties != null)
                {
                    if (_cameraProperties.CloudType == Const.CloudType.OLYMPUS)
                        return 28;
                    else if (_cameraProperties.CloudType == Const.CloudType.GARMIN)
                        return 28;
                    else if (_cameraProperties.CloudType == Const.CloudType.SECOCAM)
                        return 32;
                }
                return 28;
            }
        }

        public int StreamToCloudRectWidth
        {
            get
            {
                if (_cameraProperties != null)
                {
                    if (_cameraProperties.CloudType == Const.CloudType.OLYMPUS)
                        return 45;
                    else if (_cameraProperties.CloudType == Const.CloudType.GARMIN)
                        return 32;
                    else if (_cameraProperties.CloudType == Const.CloudType.SECOCAM)
                        return 45;
                }
                return 28;
            }
        }

        public int StreamToCloudRectCorner
        {
            get
            {
                if (_cameraProperties != null)
                {
                    if (_cameraProperties.CloudType == Const.CloudType.OLYMPUS)
                        return 8;
                    else if (_cameraProperties.CloudType == Const.CloudType.GARMIN)
                        return 4;
                    else if (_cameraProperties.CloudType == Const.CloudType.SECOCAM)
                        return 6;
                }
                return 8;
            }
        }

        public string StreamToCloudHorizontalAlignment
        {
            get
            {
                if (_cameraProperties != null)
                {
                    if (_cameraProperties.CloudType == Const.CloudType.GARMIN)
                        return "Right";
                }
                return "Center";
            }
        }

        /// <summary>
        /// True when remote access is off, since the button then leads to the enable dialog, or
        /// when the camera has at least one remote output.
        /// </summary>
        public bool IsRemoteViewEnabled
        {
            get
            {
                return !ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed.GetValueOrDefault() || (_cameraProperties != null && _cameraProperties.RemoteOutputs != null &&
                    _cameraProperties.RemoteOutputs.Count > 0);
            }
        }

        public float RemoteViewOpacity
        {
            get
            {
                // The button is dimmed to 0.4 opacity when it would have nothing to show.
                return IsRemoteViewEnabled ? 1 : 0.4f;
            }
        }

        private void buttonYoutube_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Const.YOUTUBE_DASHBOARD_PAGE) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex);
                Monitoring.Logger.Error(ex);
            }
        }

        private void buttonFacebook_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Const.FACEBOOK_LIVE_EVENTS_PAGE) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex);
                Monitoring.Logger.Error(ex);
            }
        }
        #endregion

        #region Magnifier
        public bool IsMagnifierEnabled
        {
            get
            {
                return ParentWindow.DynamicAdvancedSettings.IsMagnifierLiveViewEnabled;
            }
        }

        private void _imageBox_MouseEnter(object sender, MouseEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            // The magnifier setting is read on every mouse enter, so a change takes effect the
            // next time the mouse enters the image.
            if (IsMagnifierEnabled) _magnifier.Visibility = Visibility.Visible;
            else _magnifier.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region Scheduler
        public bool IsRecordingScheduleSet
        {
            get
            {
                // A schedule counts only in continuous or motion-detection mode.
                return _cameraProperties != null && _cameraProperties.IsRecordingScheduleSet && (_cameraProperties.RecordingMode == Const.RecordingMode.CONTINUE || _cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION);
            }
        }
        #endregion

        /// <summary>
        /// Ratio of the canvas size the areas were drawn on to the current image size, taking the
        /// larger of the height and width ratios, rounded to 4 decimals. The window's canvas size
        /// is used in adjust mode, otherwise the camera's stored one. Without either, it falls back
        /// to source height over displayed height, and to 1 when there is no image.
        /// </summary>
        private double GetOriginalSizeMultiplier()
        {
            if (ParentWindow.IsMotionDetectionAdjustMode && ParentWindow.MotionCanvasSize.Width > 0 && ParentWindow.MotionCanvasSize.Height > 0 && _imageBox != null)
            {
                // Before layout ActualHeight is 0, so the declared Height is used. Example: areas
                // drawn on 640x360 and an image of 960x540 give 0.6667. Callers scale by its
                // inverse, about 1.5, so (100, 50) becomes about (150, 75).
                var multiplierHeight = ParentWindow.MotionCanvasSize.Height /
                    ((_imageBox.ActualHeight == 0) ? _imageBox.Height : _imageBox.ActualHeight);

                var multiplierWidth = ParentWindow.MotionCanvasSize.Width /
                    ((_imageBox.ActualWidth == 0) ? _imageBox.Width : _imageBox.ActualWidth);

                var multiplier = (multiplierHeight > multiplierWidth) ? multiplierHeight : multiplierWidth;
                return Math.Round(multiplier, 4);
            }
            else if (_cameraProperties != null && _cameraProperties.MotionCanvasSize.Width > 0 && _cameraProperties.MotionCanvasSize.Height > 0 && _imageBox != null)
            {
                var multiplierHeight = _cameraProperties.MotionCanvasSize.Height /
                    ((_imageBox.ActualHeight == 0) ? _imageBox.Height : _imageBox.ActualHeight);

                var multiplierWidth = _cameraProperties.MotionCanvasSize.Width /
                    ((_imageBox.ActualWidth == 0) ? _imageBox.Width : _imageBox.ActualWidth);

                var multiplier = (multiplierHeight > multiplierWidth) ? multiplierHeight : multiplierWidth;
                return Math.Round(multiplier, 4);
            }
            else if (_imageBox != null && _imageBox.Source != null)
                return _imageBox.Source.Height / _imageBox.ActualHeight;
            else
                return 1;
        }

        #region Motion Detection Animation

        /// <summary>
        /// Fades _canvasAttention from 0.6 opacity to 0 over 600 ms, then hides it when the
        /// storyboard completes.
        /// </summary>
        private void InitMotionDetectedAnimation()
        {
            var duration = new Duration(new TimeSpan(0, 0, 0, 0, 600));

            var animation = new DoubleAnimation();
            animation.From = 0.6;
            animation.To = 0;
            animation.Duration = duration;

            _storyboardMotionDetectedAnimation = new Storyboard();
            _storyboardMotionDetectedAnimation.Children.Add(animation);
            Storyboard.SetTarget(animation, _canvasAttention);
            Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));
            _storyboardMotionDetectedAnimation.Completed += (object sender, EventArgs args) =>
            {
                _canvasAttention.Visibility = Visibility.Hidden;
            };
        }

        /// <summary>
        /// Called for each allowed motion event; calling Begin again restarts the fade from 0.6, so
        /// continued motion keeps the overlay flashing.
        /// </summary>
        public void AnimateMotionDetected()
        {
            _canvasAttention.Visibility = Visibility.Visible;
            _storyboardMotionDetectedAnimation.Begin();
        }

        #endregion
    }
}
