/*
 * Main application window. The constructor sets the UI culture, upgrades and stamps saved
 * settings, works out the license edition, builds the window and picks the first frame to show.
 * That choice comes from command-line options first, then the saved view mode, then the last saved
 * camera. It then starts background services: title animation, LAN scanning, records cleaning,
 * idle checking, updates, the cloud connector and a delayed web UI discovery. Session, power and
 * window-message hooks record SessionSwitchTime, which Window_Loaded checks so it can skip its
 * work right after a session change. LAN scanning pairs DispatcherTimers with BackgroundWorkers: a
 * tick that finds room under the licensed camera count stops its timer and runs a worker, and the
 * ping worker's completion restarts the ping timer.
 */
using AudioProcessor;
using AutoUpdaterDotNET;
using CloudGate;
using IpCameraViewer.Control;
using IpCameraViewer.Properties;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using MediaStreamProcessor;
using Microsoft.Win32;
using Monitoring;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace IpCameraViewer
{
    /// <summary>
    ///     Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow: 
        INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// IP strings held here are skipped by PingWholeLAN, so only addresses not yet seen are
        /// pinged.
        /// </summary>
        private readonly IList<LocalIPInfo> _lanDevices = new List<LocalIPInfo>();
        private IList<CameraProperties> _listCameras;
        private int _lastTempQueuePending = -1;
        private int _lastTempQueueEncoding = -1;
        private DateTime _lastTempQueueLogTime = DateTime.MinValue;

        private IList<string> _listOfDrivesWarningShown = new List<string>();

        public event PropertyChangedEventHandler PropertyChanged;

        WindowMode _windowMode;
        private System.Drawing.Rectangle? _oldWindowLocation;

        private Tuple<Const.Frames, object> _previousFrame;
        private Tuple<Const.Frames, object> _currentFrame;

        private Storyboard _storyBoardHideTitle;
        private Storyboard _storyBoardShowTitle;
        
        /// <summary>
        /// Checked before each scan starts, so no new LAN work begins while the window is closing.
        /// </summary>
        private bool _isClosing;
        private bool _isCleanupComplete;
        /// <summary>
        /// Captured in InitTitleAnimation and used as the target height of the show-title
        /// animation.
        /// </summary>
        private int _titleBarHeight;

        private DispatcherTimer _dispatcherArp;
        private DispatcherTimer _dispatcherPing;
        private DispatcherTimer _dispatcherVideoRecordsCleaner;
        private DispatcherTimer _dispatcherIdleChecker;
        private DispatcherTimer _dispatcherCloudBotConnector;
        private BackgroundWorker _bgWorkerArp;
        private BackgroundWorker _bgWorkerArpHostResolver;
        private BackgroundWorker _bgWorkerArpSsdpChecker;
        private BackgroundWorker _bgWorkerPing;
        private BackgroundWorker _bgWorkerVideoRecordsCleaner;

        private readonly object _lockerSaveSettings = new object();
        private StartupOptions _startupOptions;
        private DynamicAppearanceSettings _dynamicAppearanceSettings;
        private DynamicMainScreenSettings _dynamicMainScreenSettings;
        private DynamicAdvancedSettings _dynamicAdvancedSettings;
        /// <summary>
        /// Goes up by one each time a ping scan completes. IsLanScanned turns true after the first
        /// completed scan.
        /// </summary>
        private int _lanScannedCounter;
        private IList<string> _listVideoClosed;
        private DateTime _dateTimeReceiverChecked = DateTime.Now;
        private int _webUiDiscoveryDone;
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private WindowState _previousWindowState;
        private UpdateInfoEventArgs _argsUpdateInfoEvent;
        private CloudConnector _cloudBotConnector;
        /// <summary>
        /// MinValue means the first attempt is never held back by this time.
        /// </summary>
        private DateTime _nextCloudConnectAttemptUtc = DateTime.MinValue;
        private bool _isCloudConnecting;
        private bool _isFlyoutSettingsSaving;

        public EventHandler ViewModeChanged;
        public EventHandler ListDevicesChanged;
        public EventHandler LanScanned;
        public EventHandler ExecutedCtrlS;
        public EventHandler ExecutedCtrlC;
        public EventHandler MotionSensitiveAdjustModeSwitched;
        public EventHandler AppearanceSettingsChanged;
        public EventHandler MainScreenSettingsChanged;
        public EventHandler AdvancedSettingsChanged;
        public EventHandler MotionSensitiveValueChanged;
        public EventHandler MotionAreaChanged;
        public EventHandler CameraConnectionPropertiesChanged;
        public EventHandler<SwitchBarsEventArgs> SwitchToolbarVisibility;
        public RoutedEventHandler FlyoutsStatusChanged;

        #endregion

        /// <summary>
        ///     Initializes a new instance of the MainWindow class.
        /// </summary>
        public MainWindow()
        {
            // The culture is set before InitializeComponent, so resource strings looked up while
            // the window is built come from that culture. A bad language name falls into the catch
            // and leaves the culture unchanged.
            try
            {
                if (ApplicationProperties.SectionExists && !string.IsNullOrEmpty(ApplicationProperties.AdvancedSettings.UILanguage))
                {
                    var culture = new CultureInfo(ApplicationProperties.AdvancedSettings.UILanguage);
                    Properties.Resources.Culture = culture;
                }
                else
                {
                    Properties.Resources.Culture = CultureInfo.CurrentUICulture;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            
            try
            {
                // Upgrade pulls values saved by an earlier install into the current settings.
                // Clearing the flag and saving makes this happen only once.
                if(Settings.Default.UpgradeRequired)
                {
                    Settings.Default.Upgrade();
                    Settings.Default.UpgradeRequired = false;
                    Settings.Default.Save();
                }
            }
            catch(Exception ex) { Logger.Error(ex); }
            
            try
            {
                // MinValue marks a date that was never stored, so the first launch records the
                // current time and later launches keep it.
                if(Settings.Default.InstallationDate == DateTime.MinValue)
                {
                    try
                    {
                        Settings.Default.InstallationDate = DateTime.Now;
                        Settings.Default.Save();
                    }
                    catch(Exception ex) { Logger.Error(ex); }
                }
            
                LicenseEdition = MediaUtils.GetLicenseEdition(LicenseCode);
            }
            catch(Exception ex)
            {
                // Any failure while reading the license falls back to the Free edition, which
                // limits the allowed camera count used by the LAN scans.
                LicenseEdition = Const.LicenseEdition.Free;
                Logger.Error(ex);
            }
            
            InitializeComponent();
            InitNotifyIcon();
            
            ApplyLicense();
            
            LoadSettings();

            if(IsFirstTimeLaunched)
            {
                ApplyInitialSettings();
            }
            
            try
            {
                if(StartupOptions.IsNetworkDelaySet)
                {
                    // The delay is multiplied by 1000 before it is stored, so a value of 5 becomes
                    // 5000.
                    Utils.NetConnectionTimeout = StartupOptions.NetworkAllowedDelay * 1000;
                }
            }
            catch(Exception ex) { Logger.Error(ex); }

            try
            {
                // Command-line options win over saved state. Next comes the saved view mode, then
                // the last saved camera, and otherwise the tile view.
                if(StartupOptions.IsLiveView)
                {
                    ChangeFrameAsync(Const.Frames.LiveView, StartupOptions.CameraId);
                }
                else if(StartupOptions.IsArchiveView)
                {
                    ChangeFrameAsync(Const.Frames.Archive, StartupOptions.CameraId);
                }
                else if(StartupOptions.IsVideowall || StartupOptions.IsOneToMany || StartupOptions.IsSlideShow)
                {
                    ChangeFrameAsync(Const.Frames.Tiles);
                }
                else if(ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.ExactCamera)
                {
                    ChangeFrameAsync(Const.Frames.LiveView, ApplicationProperties.SelectedCameraSettings.Id);
                }
                else if(ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.VideoWall
                        || ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.OneToMany
                        || ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.SlideShow)
                {
                    ChangeFrameAsync(Const.Frames.Tiles);
                }
                else if(Settings.Default.CameraId != 0)
                {
                    try
                    {
                        // A saved page of 4 reopens the archive for the saved camera, unless the
                        // app runs view-only. Any other page opens live view for it.
                        if(Settings.Default.Page == 4 && !StartupOptions.IsViewOnly)
                        {
                            ChangeFrameAsync(Const.Frames.Archive, Settings.Default.CameraId);
                        }
                        else
                        {
                            ChangeFrameAsync(Const.Frames.LiveView, Settings.Default.CameraId);
                        }
                    }
                    catch(Exception ex)
                    {
                        // If opening the saved camera throws, the tile view is shown instead.
                        ChangeFrameAsync(Const.Frames.Tiles);
                        Logger.Error(ex);
                    }
                }
                else
                {
                    ChangeFrameAsync(Const.Frames.Tiles);
                }

                // The settings button stays visible only if it already was, and only outside user
                // mode and view-only mode.
                _btnGeneralSettings.Visibility = _btnGeneralSettings.Visibility == Visibility.Visible &&
                                                 !StartupOptions.IsUserMode && !StartupOptions.IsViewOnly
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch(Exception ex)
            {
                // The message is kept and shown later by Window_Loaded, once the window can
                // display it.
                StartupOptions.ErrorMessage = ex.Message;
                Logger.Error(ex);
            }
            
            try
            {
                InitTitleAnimation();
                StartLanChecking(ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.LiveView);
                InitVideoRecordsCleaner();
                InitIdleChecker();
                InitAutoUpdater();

                InitCloudBotConnector();

                // Web UI discovery starts on a pool thread after a 120,000 ms (two-minute) sleep,
                // so it does not block startup.
                Task.Run(() =>
                {
                    try
                    {
                        Thread.Sleep(120_000);
                        StartWebUiDiscovery();
                    }
                    catch(Exception ex2) { Logger.Error(ex2); }
                });
                
                DialogManager.DialogOpened += DialogManager_DialogOpened;
                DialogManager.DialogClosed += DialogManager_DialogClosed;
            
                SystemInfoToLogAsync();
                CheckInstancesCounter();
                SetupSystemEventsHandlers();
                Utils.RegisterFFmpegBinaries();
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private RemoteDescriptionWindow _remoteDescriptionWindow;

        /// <summary>
        /// Created in Window_Loaded, so RemoteDescriptionWindow returns null before the window has
        /// loaded.
        /// </summary>
        private void InitRemoteDescriptionWindow()
        {
            _remoteDescriptionWindow = new RemoteDescriptionWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 800,
                Height = 600,
            };
        }

        public RemoteDescriptionWindow RemoteDescriptionWindow
        {
            get { return _remoteDescriptionWindow; }
        }

        private void SetupSystemEventsHandlers()
        {
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            SystemEvents.SessionEnded += SystemEvents_SessionEnded;
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        /// <summary>
        /// SystemEvents can raise this on a non-UI thread. The method then re-enters itself through
        /// Dispatcher.Invoke, so the cleanup and timer below run on the UI thread.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                if(Application.Current == null) return;
                
                if(!Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.Invoke(() => SystemEvents_PowerModeChanged(sender, e));
                    return;
                }

                if(e.Mode == PowerModes.Suspend)
                {
                    // On suspend, cached audio players, frame handlers and decoders are destroyed.
                    // The cloud disconnect runs on a pool thread, so it does not hold up the UI
                    // thread.
                    AudioProcessor.PipedSoundPlayer.DestroyCachedPlayers();
                    MediaStreamProcessor.PipedFramesHandler.DestroyCachedHandlers();
                    MediaStreamProcessor.MediaStreamDecoder.DestroyCachedDecoders();

                    Task.Run(() =>
                    {
                        try
                        {
                            DisconnectBotCloud();
                        }
                        catch(Exception ex)
                        {
                            Logger.Error(ex);
                        }
                    });
                }
                else if(e.Mode == PowerModes.Resume)
                {
                    Logger.DebugOut("PowerModeChanged: Resume detected, scheduling stream restart");
                    
                    ScheduleStreamsRestartAfterResume();
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }
        
        /// <summary>
        /// A one-shot timer: the first tick stops it and then restarts the streams, so
        /// RestartActiveStreams runs once, about 3 seconds after resume.
        /// </summary>
        private void ScheduleStreamsRestartAfterResume()
        {
            try
            {
                var restartTimer = new System.Windows.Threading.DispatcherTimer();
                restartTimer.Interval = TimeSpan.FromSeconds(3);
                restartTimer.Tick += (s, args) =>
                {
                    restartTimer.Stop();
                    RestartActiveStreams();
                };
                restartTimer.Start();
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }
        

        private void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            // Recording the time here makes Window_Loaded skip its setup if it runs within
            // Const.RDP_EVENT_TIMEOUT milliseconds of this event.
            SessionSwitchTime = DateTime.Now;
            Logger.Error("RDP SessionEnded session ended: " + DateTime.Now.ToLongTimeString() + "; reason: " + e.Reason.ToString());
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            SessionSwitchTime = DateTime.Now;
            Logger.Error("RDP SessionSwitch session switch: " + DateTime.Now.ToLongTimeString() + "; reason: " + e.Reason.ToString());
        }

        private void CheckInstancesCounter()
        {
			try
			{
				// The instance check runs only when multiple instances are not allowed (a missing
				// section or a null setting counts as not allowed) and the app was not started for
				// live or archive view.
				if((!ApplicationProperties.SectionExists || !(ApplicationProperties.ApplicationSettings.MultipleInstances ?? false)) && !StartupOptions.IsLiveView && !StartupOptions.IsArchiveView)
				{
				    int counter = MediaUtils.GetInstancesCounter();
				    // When the counter is above zero, MediaUtils.ActivateExternalRentefen is
				    // called and this window prepares to close.
				    if(counter > 0)
				    {
						MediaUtils.ActivateExternalRentefen();
				        PrepareToClose();
				    }
				}
			}
			catch(Exception ex)
			{
			    Logger.Error(ex);
			}
        }

        public bool IsSaveWindowPosition
        {
            // True when no window position was given on the command line.
            get { return !StartupOptions.IsPositionSet; }
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Within Const.RDP_EVENT_TIMEOUT ms of a session switch, session end or
            // settings-change message, the whole load routine returns early. That leaves out
            // topmost, size, position, the error display and the notify icon.
            if((DateTime.Now - SessionSwitchTime).TotalMilliseconds < Const.RDP_EVENT_TIMEOUT)
            {
                Logger.DebugOut("RDP Window_Loaded delay: " + (DateTime.Now - SessionSwitchTime).TotalMilliseconds);
                return;
            }

			CheckWindowCommandsVisibility();

			try
			{
				// A null Topmost setting counts as false.
				if(StartupOptions.IsTopmost || (ApplicationProperties.WindowSettings.Topmost ?? false))
				{
					SwitchTopMost(true);
				}
			}
			catch(Exception ex)
			{
			    Logger.Error(ex);
			}

            // Full screen comes from the command line or from the saved setting. Otherwise the
            // window is normal, and a position given on the command line sets its bounds by hand.
            if(StartupOptions.IsFullsize || (ApplicationProperties.WindowSettings.FullScreen ?? false))
            {
                ViewMode = WindowMode.FullScreen;
            }
            else {
                ViewMode = WindowMode.Normal;

                if(StartupOptions.IsPositionSet)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = StartupOptions.WindowPosition.X;
                    Top = StartupOptions.WindowPosition.Y;
                    Width = StartupOptions.WindowPosition.Width;
                    Height = StartupOptions.WindowPosition.Height;
                }
                else
                {
                    // IsSaveWindowPosition is true: the position was not given on the command line.
                }
            }

            if(!string.IsNullOrEmpty(StartupOptions.ErrorMessage))
            {
                // When the constructor left no frame set, the error dialog is also told to go to
                // the main view.
                ShowError(StartupOptions.ErrorMessage, goToMain: _currentFrame == null);
            }

            CheckLicenseIsExpired();
            CheckTopmost();
            CreateFileOnStart();
            RunOperationChecker();
            InitRemoteDescriptionWindow();

            _notifyIcon.Visible = true;
        }
        
        private void CheckLicenseIsExpired()
        {
            try
            {
                // Warns only for the Free edition when a license code is present and MediaUtils
                // reports its test period as expired.
                if(LicenseEdition == Const.LicenseEdition.Free && !string.IsNullOrEmpty(LicenseCode) && MediaUtils.IsTestExpired(LicenseCode))
                {
                    ShowWarning(IpCameraViewer.Properties.Resources.MainWindow_LicenseKeyExpired_Warning);
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            CheckShouldStartInSystemTray();
        }
        
        /// <summary>
        /// The window handle exists only after base.OnSourceInitialized, so the message hook is
        /// attached after that call.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
		{
		    try
		    {
		        base.OnSourceInitialized(e);
		        var source = PresentationSource.FromVisual(this) as HwndSource;
		        if(source != null)
		        {
		            source.AddHook(WndProc);
		        }
		    }
		    catch(Exception ex)
		    {
		        Logger.Error(ex);
		    }
		}

        /// <summary>
        /// IntPtr.Zero is returned and handled is never set, so WPF still processes every message
        /// after this hook sees it.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // A WM_USER + 10 message brings the app back from the notify icon.
            if(msg == 0x040A) // WM_USER + 10
            {
                OpenAppFromNotify();
            }
            // WM_SETTINGCHANGE = 0x001A
            else if(msg == 0x001A)
            {
                // A settings-change message counts like a session switch, so a Window_Loaded that
                // follows soon after skips its setup.
                SessionSwitchTime = DateTime.Now;
            }

            return IntPtr.Zero;
        }
  
        private void InitTitleAnimation()
        {
            // The captured title bar height becomes the To value of the show storyboard's first
            // animation, so showing the title returns it to this height.
            _storyBoardHideTitle = (Storyboard)TryFindResource("_storyBoardHideTitle");
            _storyBoardShowTitle = (Storyboard)TryFindResource("_storyBoardShowTitle");

            _titleBarHeight = TitlebarHeight;
            Int32Animation anim = _storyBoardShowTitle.Children[0] as Int32Animation;
            anim.To = _titleBarHeight;
        }

        private void StartLanChecking(bool forcedStart)
        {
            try
            {
                // Scanning starts when forced (the saved view mode is LiveView) or when the camera
                // list exists and is empty. It starts only if neither timer exists yet, so
                // repeated calls do not create a second set of timers.
                if((forcedStart || (_listCameras != null && _listCameras.Count == 0)) && _dispatcherPing == null && _dispatcherArp == null)
                {
                    InitARPTimer();
                    InitPingTimer();
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// The worker and timer are each created once. The first scan runs right away instead of
        /// waiting a full Const.PING_DELAY seconds.
        /// </summary>
        private void InitPingTimer()
        {
            if(_bgWorkerPing == null)
            {
                _bgWorkerPing = new BackgroundWorker();
                _bgWorkerPing.DoWork += _bgWorkerPing_DoWork;
                _bgWorkerPing.RunWorkerCompleted += _bgWorkerPing_RunWorkerCompleted;
            }

            if(_dispatcherPing == null)
            {
                _dispatcherPing = new DispatcherTimer();
                _dispatcherPing.Tick += _dispatcherPing_Tick;
                _dispatcherPing.Interval = new TimeSpan(0, 0, Const.PING_DELAY);
            }

            CheckPing();
        }

        private void _dispatcherPing_Tick(object sender, EventArgs e)
        {
            CheckPing();
        }

        private void CheckPing()
        {
            // Scans run only while the active camera count is below the licensed limit. At the
            // limit, ticks keep coming but do nothing.
            if(MediaUtils.GetAllowedNumberOfCameras(LicenseEdition) > MediaUtils.ActiveCount(Cameras))
            {
                // The timer stays stopped while a scan runs so ticks do not queue up behind it. It
                // is restarted from _bgWorkerPing_RunWorkerCompleted, or right away when no scan
                // started.
                _dispatcherPing.Stop();
                _dispatcherPing.IsEnabled = false;
                if(!_isClosing) PingWholeLAN();
                if(!_isClosing && !_bgWorkerPing.IsBusy) _dispatcherPing.Start();
            }
        }

        private void PingWholeLAN()
        {
            try
            {
                if(!NetworkInterface.GetIsNetworkAvailable())
                {
                    Logger.Error("Network is not available");
                    return;
                }

                var ipAddress = MediaUtils.GetLocalIPAddress();

                // An empty local address or a scan that is still running ends this call without
                // work.
                if(ipAddress == null || _bgWorkerPing.IsBusy)
                {
                    return;
                }

                // Addresses already in _lanDevices are compared by string and left out. If every
                // nearby address is already known, no worker starts, and CheckPing restarts the
                // timer right away.
                var listIpAddr = MediaUtils.GetNearestIps(ipAddress);
                var pingList = new List<System.Net.IPAddress>();
                foreach(var ip in listIpAddr)
                {
                    var foundInLan = false;
                    if(_lanDevices != null)
                    {
                        foreach(var device in _lanDevices)
                        {
                            if(device.IPAddress == ip.ToString())
                            {
                                foundInLan = true;
                                break;
                            }
                        }
                    }

                    if(!foundInLan)
                    {
                        pingList.Add(ip);
                    }
                }

                if(pingList.Count == 0) return;

                if(!_bgWorkerPing.IsBusy && !_isClosing)
                {
                    _bgWorkerPing.RunWorkerAsync(pingList);
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void _bgWorkerPing_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each host gets one echo with TTL 64, the don't-fragment flag, a 32-byte ASCII
            // payload and a 200 ms timeout. The reply is discarded, and a timeout is not an
            // exception, so the loop just moves on.
            var pingOptions = new PingOptions(64, dontFragment: true);
            var data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            var buffer = Encoding.ASCII.GetBytes(data);
            var pingSender = new Ping();
            int exceptionCount = 0;
            DateTime dateTimeExceptionDisplayed = DateTime.MinValue;

            var ipAddressList = (IList<System.Net.IPAddress>)e.Argument;

            foreach(var ip in ipAddressList)
            {
                try
                {
                    pingSender.Send(ip, 200, buffer, pingOptions);
                }
                catch(PingException pingEx) when (pingEx.InnerException is System.ComponentModel.Win32Exception w32 && w32.NativeErrorCode == 1231)
                {
                    Logger.Error("Network unreachable, skipping remaining pings");
                    break;
                }
                catch(Exception ex)
                {
                    // The first error is always logged. After that, an error is logged only if
                    // more than a minute has passed since the last logged one. For example, errors
                    // at 0 s, 30 s and 75 s log at 0 s and 75 s.
                    if(exceptionCount == 0 || (DateTime.Now - dateTimeExceptionDisplayed).TotalMinutes > 1)
                    {
                        Logger.Error(ex);
                        dateTimeExceptionDisplayed = DateTime.Now;
                    }

                    exceptionCount++;
                }
            }
        }

        private void _bgWorkerPing_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _lanScannedCounter += 1;

            if(LanScanned != null)
            {
                LanScanned(this, EventArgs.Empty);
            }

            _dispatcherPing.IsEnabled = true;

            // The interval is doubled in whole seconds and capped at Const.PING_DELAY. Since the
            // timer starts at Const.PING_DELAY, the cap brings it back there: with a delay of 30,
            // 60 becomes 30.
            var newInterval = (int)_dispatcherPing.Interval.TotalSeconds * 2;

            if(newInterval > Const.PING_DELAY)
            {
                newInterval = Const.PING_DELAY;
            }

            _dispatcherPing.Interval = new TimeSpan(0, 0, newInterval);
            _dispatcherPing.Start();
        }

        public int LanScannedCounter
        {
            get { return _lanScannedCounter; }
        }

        public bool IsLanScanned
        {
            // False until the first ping scan has completed.
            get { return LanScannedCounter > 0; }
        }

        /// <summary>
        /// The ARP, host-resolver and SSDP workers and the ARP timer are each created once.
        /// CheckArp runs right away for the first scan.
        /// </summary>
        private void InitARPTimer()
        {
            if(_bgWorkerArp == null)
            {
                _bgWorkerArp = new BackgroundWorker();
                _bgWorkerArp.DoWork += ARPWorker_DoWork;
                _bgWorkerArp.RunWorkerCompleted += ARPWorker_RunWorkerCompleted;
            }

            if(_bgWorkerArpHostResolver == null)
            {
                _bgWorkerArpHostResolver = new BackgroundWorker();
                _bgWorkerArpHostResolver.DoWork += ARP_HostResolver_DoWork;
                _bgWorkerArpHostResolver.RunWorkerCompleted += ARP_HostResolver_RunWorkerCompleted;
            }

            if(_bgWorkerArpSsdpChecker == null)
            {
                _bgWorkerArpSsdpChecker = new BackgroundWorker();
                _bgWorkerArpSsdpChecker.DoWork += _bgWorkerARP_SSDP_checker_DoWork;
                _bgWorkerArpSsdpChecker.RunWorkerCompleted += _bgWorkerARP_SSDP_checker_RunWorkerCompleted;
            }

            if(_dispatcherArp == null)
            {
                _dispatcherArp = new DispatcherTimer();
                _dispatcherArp.Tick += _dispatcherARP_Tick;
                _dispatcherArp.Interval = new TimeSpan(0, 0, Const.ARP_DELAY);
            }

            CheckArp();
        }

        private void _dispatcherARP_Tick(object sender, EventArgs e)
        {
            CheckArp();
        }

        private void CheckArp()
        {
            // A tick does nothing while the ARP worker is still busy or the licensed camera count
            // is already reached.
            if(!_bgWorkerArp.IsBusy && MediaUtils.GetAllowedNumberOfCameras(LicenseEdition) > MediaUtils.ActiveCount(Cameras))
            {
                // The timer is stopped and disabled before the worker starts, so ticks do not
                // stack up behind a running ARP scan.
                _dispatcherArp.Stop();
                _dispatcherArp.IsEnabled = false;
                if(!_isClosing) _bgWorkerArp.RunWorkerAsync();
            }
        }
    }
}
