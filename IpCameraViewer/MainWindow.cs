/*
 * Runs the main window's background housekeeping. LAN discovery reads the ARP table and then fills
 * in host names and SSDP names. A timer-driven cleaner hands finished temp recordings to the media
 * engine. An idle checker switches to the tiles page, and a cloud connector checks remote streams
 * and keeps a bridge connection open. Each part pairs a DispatcherTimer with a BackgroundWorker or
 * a Task, and the ARP and cleaner completion handlers re-arm their timers once a pass ends. Worker
 * threads change _lanDevices only inside Application.Current.Dispatcher.Invoke, and _isClosing
 * stops new ARP and cleaner passes during shutdown.
 */
using MediaStreamProcessor;
using Monitoring;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CloudGate;
using IpCameraViewer.Pages;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;

namespace IpCameraViewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        #region EventHandlers

        #region ARP

        /// <summary>
        /// Runs on a worker thread and passes the ARP entries on through e.Result. If the call
        /// returns null or throws, Result stays null, and the completed handler treats that as an
        /// empty list.
        /// </summary>
        private void ARPWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                var ret = MediaUtils.GetARPCommandInfo();
                if (ret != null)
                {
                    e.Result = ret;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void ARPWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Returning here also skips re-arming the ARP timer, so discovery stops once closing
            // has begun.
            if (_isClosing) return;
            
            if (_lanDevices == null) return;           
            // Entries already in _lanDevices, as judged by Contains, are dropped, so the shared
            // list only grows.
            var list = e.Result as IList<LocalIPInfo> ?? new List<LocalIPInfo>();
            bool isNewFound = false;
            foreach (var d in list)
            {
                if (!_lanDevices.Contains(d))
                {
                    _lanDevices.Add(d);
                    isNewFound = true;
                }
            }

            // ListDevicesChanged is raised once per pass with a null sender, however many devices
            // were added.
            if (isNewFound && ListDevicesChanged != null)
            {
                ListDevicesChanged(null, EventArgs.Empty);
            }

            if (_lanDevices.Count > 0)
            {
                // If the resolver is still busy from an earlier pass, this pass starts no lookup;
                // devices that are still unchecked are picked up by a later pass.
                if (_bgWorkerArpHostResolver != null && !_bgWorkerArpHostResolver.IsBusy)
                {
                    // Each worker gets its own snapshot array, so it can iterate while the UI
                    // thread keeps adding to _lanDevices.
                    LocalIPInfo[] devices = new LocalIPInfo[_lanDevices.Count];
                    _lanDevices.CopyTo(devices, 0);
                    _bgWorkerArpHostResolver.RunWorkerAsync(devices);
                }                
            }

            if (_lanDevices.Count > 0)
            {
                if (_bgWorkerArpSsdpChecker != null && !_bgWorkerArpSsdpChecker.IsBusy)
                {
                    LocalIPInfo[] devices = new LocalIPInfo[_lanDevices.Count];
                    _lanDevices.CopyTo(devices, 0);
                    _bgWorkerArpSsdpChecker.RunWorkerAsync(devices);
                }
            }

            if (_dispatcherArp == null) return;
            _dispatcherArp.IsEnabled = true;
            // Backoff: the whole seconds of the interval are doubled after each completed pass and
            // held at ARP_DELAY. For example, 3 s becomes 6 s, then 12 s, and a doubled value
            // above the cap is replaced by the cap.
            var n = (int)_dispatcherArp.Interval.TotalSeconds * 2;
            if (n > Const.ARP_DELAY) n = Const.ARP_DELAY;
            _dispatcherArp.Interval = new TimeSpan(0, 0, n);
            _dispatcherArp.Start();
        }

        /// <summary>
        /// Works on the snapshot copies on a worker thread. Each resolved name is copied onto the
        /// live entry in _lanDevices with the same IPAddress, through the dispatcher.
        /// </summary>
        private void ARP_HostResolver_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var devices = e.Argument as LocalIPInfo[];
            foreach (var d in devices)
            {
                // The checked flag is set only on live entries, so this test reflects their state
                // when the snapshot was taken.
                if (d.IsHostNameAlreadyChecked) continue;
                try
                {
                    try {
                        // A failed reverse lookup is swallowed. The Invoke below still runs and
                        // marks the device as checked with the HostName it already had, so the
                        // lookup is not retried.
                        d.HostName += Dns.GetHostEntry(d.IPAddress).HostName;
                        
                    }
                    catch (Exception) { }
                    // During shutdown the whole loop ends here and e.Result is left unset.
                    if (Application.Current == null) return;
                    // Invoke blocks this worker until the UI thread has applied the change, so
                    // _lanDevices is only changed on the UI thread.
                    Application.Current.Dispatcher.Invoke(
                        new Action(() =>
                        {
                            foreach (LocalIPInfo dev in _lanDevices)
                            {
                                // Only the first live entry with this IP that is still unchecked
                                // is updated; break stops the search after it.
                                if (d.IPAddress == dev.IPAddress && !dev.IsHostNameAlreadyChecked)
                                {
                                    dev.IsHostNameAlreadyChecked = true;
                                    dev.HostName = d.HostName;
                                    if (ListDevicesChanged != null)
                                    {
                                        ListDevicesChanged(this, EventArgs.Empty);
                                    }
                                    break;
                                }
                            }
                        }), DispatcherPriority.Normal);
                }
                catch (Exception) { }
            }
            e.Result = devices;
        }

        private void ARP_HostResolver_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Because the handler is async void, the BackgroundWorker treats DoWork as finished at its
        /// first await. IsBusy therefore clears while SSDP discovery is still running, and the rest
        /// of the method continues after the await.
        /// </summary>
        private async void _bgWorkerARP_SSDP_checker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // The result maps IP addresses to SSDP names. Its keys are compared with each
                // device's IPAddress, and the matching value becomes SSDPName.
                var listSSDP = await MediaUtils.DiscoverSSDP();
                var devices = e.Argument as LocalIPInfo[];
                foreach (var d in devices)
                {
                    // Devices already marked as SSDP-discovered in the snapshot are skipped.
                    if (d.IsSSDPDiscovered) continue;
                    foreach (var ssdp_ip in listSSDP.Keys)
                    {
                        if (ssdp_ip == d.IPAddress)
                        {
                            try
                            {
                                d.SSDPName = listSSDP[ssdp_ip];
                                // Uses the same dispatcher handoff as the host resolver. An
                                // exception for one device is swallowed, so the remaining devices
                                // are still processed.
                                System.Windows.Application.Current.Dispatcher.Invoke(
                                    new System.Action(() =>
                                        {
                                            foreach (var dev in _lanDevices)
                                            {
                                                if (d.IPAddress == dev.IPAddress && !dev.IsSSDPDiscovered)
                                                {
                                                    dev.IsSSDPDiscovered = true;
                                                    dev.SSDPName = d.SSDPName;
                                                    if (ListDevicesChanged != null)
                                                    {
                                                        ListDevicesChanged(this, EventArgs.Empty);
                                                    }
                                                    break;
                                                }
                                            }
                                        }), System.Windows.Threading.DispatcherPriority.Normal);
                            }
                            catch (Exception ex)
                            {

                            }
                        }
                    }
                }
                e.Result = devices;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void _bgWorkerARP_SSDP_checker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
        }

        #endregion ARP

        #region VideoCleaner

        /// <summary>
        /// Must run before TimeToProcessAndCleanTempVideo can do anything, because that method
        /// needs the timer and the worker to be non-null. The timer then fires every
        /// VIDEO_RECORDS_CLEANER_DELAY seconds.
        /// </summary>
        private void InitVideoRecordsCleaner()
        {
            _dispatcherVideoRecordsCleaner = new DispatcherTimer();
            _dispatcherVideoRecordsCleaner.Tick += _dispatcherVideoRecordsCleaner_Tick;
            _dispatcherVideoRecordsCleaner.Interval = new TimeSpan(0, 0, Const.VIDEO_RECORDS_CLEANER_DELAY);

            _bgWorkerVideoRecordsCleaner = new BackgroundWorker();
            _bgWorkerVideoRecordsCleaner.DoWork += _bgWorkerVideoRecordsCleaner_DoWork;
            _bgWorkerVideoRecordsCleaner.RunWorkerCompleted += _bgWorkerVideoRecordsCleaner_RunWorkerCompleted;

            _listVideoClosed = new List<string>();

            _dispatcherVideoRecordsCleaner.Start();
        }

        private void _dispatcherVideoRecordsCleaner_Tick(object sender, EventArgs e)
        {
            TimeToProcessAndCleanTempVideo();
        }

        /// <summary>
        /// Public, so a pass can be started from outside as well as by the timer tick. The timer is
        /// stopped before the worker starts and is restarted by the completion handler, so ticks do
        /// not pile up during a pass. While closing, the timer is stopped and no worker is started.
        /// </summary>
        public void TimeToProcessAndCleanTempVideo()
        {
            try
            {
                MediaUtils.DebugOut("DISPATCHER CLEANER TICK START");
                if (_bgWorkerVideoRecordsCleaner != null && _dispatcherVideoRecordsCleaner != null && !_bgWorkerVideoRecordsCleaner.IsBusy)
                {
                    _dispatcherVideoRecordsCleaner.Stop();
                    _dispatcherVideoRecordsCleaner.IsEnabled = false;
                    if (!_isClosing) _bgWorkerVideoRecordsCleaner.RunWorkerAsync();
                }
                else
                {
                    // Reached when a previous pass is still running; this tick is then skipped.
                    MediaUtils.DebugOut("_bgWorkerVideoRecordsCleaner.IsBusy: " + _bgWorkerVideoRecordsCleaner.IsBusy);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Re-arms the timer after every pass that ran, including passes that failed, because
        /// DoWork catches its own exceptions.
        /// </summary>
        private void _bgWorkerVideoRecordsCleaner_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                _dispatcherVideoRecordsCleaner.IsEnabled = true;
                _dispatcherVideoRecordsCleaner.Start();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void _bgWorkerVideoRecordsCleaner_DoWork(object sender, System.ComponentModel.DoWorkEventArgs args)
        {
            try
            {
                MediaUtils.DebugOut("_bgWorkerVideoRecordsCleaner_DoWork");
                // Blocking on GetResult keeps the worker busy until the whole async pass finishes,
                // which is what makes the IsBusy check in TimeToProcessAndCleanTempVideo keep
                // passes from overlapping.
                ProcessAndCleanVideoRecordsAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// One cleaning pass. It reads two settings on the UI thread and lists temp recordings
        /// oldest first. It skips files that may still be recording, then hands each remaining file
        /// to MediaEngine, passing encoderProcessCounter from one call to the next.
        /// </summary>
        private async Task ProcessAndCleanVideoRecordsAsync()
        {
            try
            {
                if (Application.Current == null)
                {
                    return;
                }

                Logger.DebugOut("CleanVideoRecords 1");

                bool isVideoConversionEnabled = false;
                int videoRecordDurationMilliSeconds = 0;
                // DynamicAdvancedSettings is read on the UI thread, and its values are copied into
                // locals that the rest of the pass uses.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    isVideoConversionEnabled = DynamicAdvancedSettings.IsVideoConversionEnabled;
                    videoRecordDurationMilliSeconds = DynamicAdvancedSettings.VideoRecordDurationMilliSeconds;
                }));

                var tempPath = MediaUtils.GetTempVideoFolder();
                // Searches subfolders too, keeps only the two temp extensions regardless of case,
                // and sorts by creation time so the oldest file comes first.
                var files = Directory.GetFiles(tempPath, "*.*", SearchOption.AllDirectories)
                     .Where(s => s.EndsWith(Const.MJPEG_TEMP_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase)
                         || s.EndsWith(Const.RTSP_TEMP_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(f => new FileInfo(f).CreationTime)
                     .ToArray();

                // CountVideoEncoderProcesses returns -1 on failure; LogTempQueueStatus counts that
                // as no encoding work.
                LogTempQueueStatus(files.Length, CountVideoEncoderProcesses());

                if (files.Length == 0)
                {
                    Logger.DebugOut("CleanVideoRecords 1 return, tempPath: " + tempPath);
                    return;
                }

                var encoderProcessCounter = 0;
                foreach (var filePath in files)
                {
                    Logger.DebugOut("      \nFile " + filePath + " processing");
                    var fileInfo = new FileInfo(filePath);
                    // A null result means the name is not in the expected temp format; such a file
                    // is logged and left where it is.
                    var parts = MediaUtils.GetTempMediaFilePathParts(fileInfo.Name);
                    if (parts == null)
                    {
                        Logger.DebugOut("File " + fileInfo.Name + " is named incorrectly");
                        continue;
                    }

                    // A file is skipped only while LiveView or Tiles is showing, and then only
                    // when the app is not closing, the file is not in _listVideoClosed, and its
                    // age is within the record duration. With 60000 ms, an unclosed file created
                    // 30 s ago is skipped, while one created 90 s ago is processed. On other pages
                    // the age is not checked.
                    if (_currentFrame.Item1 == Const.Frames.LiveView || _currentFrame.Item1 == Const.Frames.Tiles)
                    {
                        if (!_isClosing
                            && !_listVideoClosed.Contains(fileInfo.Name)
                            && (DateTime.Now - fileInfo.CreationTime).TotalMilliseconds <= videoRecordDurationMilliSeconds)
                        {
                            Logger.DebugOut("File " + fileInfo.Name + " is closed: " + _listVideoClosed.Contains(fileInfo.Name));
                            // This log line uses its own threshold of duration/1000 + 60 seconds.
                            // It only affects the message, not the decision above.
                            Logger.DebugOut("File " + fileInfo.Name + " is too young: " + ((DateTime.Now - fileInfo.CreationTime).TotalSeconds < (videoRecordDurationMilliSeconds / 1000 + 60)));
                            continue;
                        }
                    }

                    // Unlocked files are processed. Both boolean flags are passed as !_isClosing,
                    // so during shutdown both are false. The returned counter becomes the input
                    // for the next file.
                    if (!MediaUtils.IsFileLocked(fileInfo))
                    {
                        encoderProcessCounter = await MediaEngine.ProcessVideoFile_InTempFolder(fileInfo.FullName, !_isClosing, !_isClosing, encoderProcessCounter, isVideoConversionEnabled);
                        continue;
                    }

                    // A locked file is processed only if it has the MJPEG temp extension; locked
                    // RTSP files wait for a later pass.
                    if (fileInfo.Name.EndsWith(Const.MJPEG_TEMP_FILE_EXTENSION))
                    {
                        encoderProcessCounter = await MediaEngine.ProcessVideoFile_InTempFolder(fileInfo.FullName, !_isClosing, !_isClosing, encoderProcessCounter, isVideoConversionEnabled);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            Logger.DebugOut("CleanVideoRecords exit");
        }

        /// <summary>
        /// Counts running processes named FFMPEG_ENCODER_NAME and reads Length before the finally
        /// block disposes every Process object. Returns -1 if the lookup throws.
        /// </summary>
        private static int CountVideoEncoderProcesses()
        {
            try
            {
                var processes = Process.GetProcessesByName(Constants.FFMPEG_ENCODER_NAME);
                try
                {
                    return processes.Length;
                }
                finally
                {
                    foreach (var process in processes)
                    {
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return -1;
            }
        }

        /// <summary>
        /// Rate-limits the queue log. Idle to idle logs nothing, a change between idle and busy
        /// logs at once, and busy to busy logs at most every 60 s. Example: after 0/0, 3 pending
        /// logs at once; 2 pending 20 s later is skipped; returning to 0/0 logs once, then nothing
        /// more.
        /// </summary>
        private void LogTempQueueStatus(int pendingCount, int encodingCount)
        {
            try
            {
                bool hasWork = pendingCount > 0 || encodingCount > 0;
                bool hadWork = _lastTempQueuePending > 0 || _lastTempQueueEncoding > 0;
                if (!hasWork && !hadWork)
                {
                    return;
                }

                if (hasWork == hadWork && (DateTime.Now - _lastTempQueueLogTime).TotalSeconds < 60)
                {
                    return;
                }

                // The last counts are stored only when a line is logged, so hadWork reflects the
                // last logged state, not the last pass.
                _lastTempQueuePending = pendingCount;
                _lastTempQueueEncoding = encodingCount;
                _lastTempQueueLogTime = DateTime.Now;

                Logger.Info(string.Format("Temp video queue: {0} file(s) pending, {1} encoder process(es) running",
                    pendingCount, encodingCount));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        #endregion VideoCleaner

        #region IdleChecker

        private void InitIdleChecker()
        {
            _dispatcherIdleChecker = new DispatcherTimer();
            _dispatcherIdleChecker.Tick += DispatcherIdleCheckerOnTick;
            _dispatcherIdleChecker.Interval = new TimeSpan(0, 0, Const.IDLE_CHECK_DELAY);
            _dispatcherIdleChecker.Start();
        }

        /// <summary>
        /// Runs on the UI thread every IDLE_CHECK_DELAY seconds. It does nothing in LiveView or
        /// videowall startup mode or in thumbs view. Otherwise, after IDLE_REDIRECT_DELAY seconds
        /// without activity since IdleSinceDateTime, it moves to the Tiles page.
        /// </summary>
        private async void DispatcherIdleCheckerOnTick(object sender, EventArgs e)
        {
            try
            {
                if (StartupOptions.IsLiveView ||
                    StartupOptions.IsVideowall ||
                    ApplicationProperties.ThumbsSettings.ViewMode == Const.UIMode.Thumbs)
                {
                    return;
                }

                if ((DateTime.Now - IdleSinceDateTime).TotalSeconds >= Const.IDLE_REDIRECT_DELAY)
                {
                    // From the AddCamera page, the switch happens when any enabled camera records
                    // continuously or on motion; Tiles then opens in VideoWall mode.
                    if (_currentFrame.Item1 == Const.Frames.AddCamera
                        && AreAnyCamerasAutomaticallyRecorder)
                    {
                        var page = ChangeFrame(Const.Frames.Tiles);
                        var pageTiles = (Tiles)page;
                        pageTiles.UIMode = Const.UIMode.VideoWall;
                    }
                    else if (_currentFrame.Item1 == Const.Frames.LiveView && CamerasAutomaticallyRecorder != null && CamerasAutomaticallyRecorder.Count > 0)
                    {
                        // On LiveView, Item2 must hold a boxed long camera id, or the cast throws
                        // and the catch below logs it. The page stays put when the viewed camera
                        // is the only auto-recording one.
                        if (CamerasAutomaticallyRecorder.Count == 1 && CamerasAutomaticallyRecorder.Contains((long)_currentFrame.Item2))
                        {
                            return;
                        }
                        // The camera being viewed is saved so the Tiles page can restore it as the
                        // big tile when it opens in OneToMany mode.
                        Properties.Settings.Default.SelectedCameraId = (long)_currentFrame.Item2;
                        var page = ChangeFrame(Const.Frames.Tiles);
                        var pageTiles = (Tiles)page;
                        pageTiles.UIMode = Const.UIMode.OneToMany;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// True as soon as one enabled camera uses CONTINUE or MOTION_DETECTION. This is the same
        /// test as CamerasAutomaticallyRecorder, but it stops at the first match.
        /// </summary>
        private bool AreAnyCamerasAutomaticallyRecorder
        {
            get
            {
                foreach (var cameraProperties in Cameras)
                {
                    if (cameraProperties.IsEnabled
                             && (cameraProperties.RecordingMode == Const.RecordingMode.CONTINUE
                                 || cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Builds a new list on every read, so each use in the idle tick walks Cameras again.
        /// </summary>
        private IList<long> CamerasAutomaticallyRecorder
        {
            get
            {
                var retVal = new List<long>();
                foreach (var cameraProperties in Cameras)
                {
                    if (cameraProperties.IsEnabled
                        && (cameraProperties.RecordingMode == Const.RecordingMode.CONTINUE
                            || cameraProperties.RecordingMode == Const.RecordingMode.MOTION_DETECTION))
                    {
                        retVal.Add(cameraProperties.Id);
                    }
                }
                return retVal;
            }
        }

        #endregion IdleChecker

        #region CloudBotConnector

        /// <summary>
        /// The timer fires every CLOUD_CONNECTOR_CHECK_DELAY seconds until the bot is found
        /// disabled.
        /// </summary>
        private void InitCloudBotConnector()
        {
            _dispatcherCloudBotConnector = new DispatcherTimer();
            _dispatcherCloudBotConnector.Tick += DispatcherCloudBotConnectorOnTick;
            _dispatcherCloudBotConnector.Interval = new TimeSpan(0, 0, Const.CLOUD_CONNECTOR_CHECK_DELAY);
            _dispatcherCloudBotConnector.Start();
        }

        /// <summary>
        /// When the bot is disabled, the timer is stopped for good. Otherwise the remote stream
        /// check is awaited first, and then a connect attempt is started without waiting for it.
        /// </summary>
        private async void DispatcherCloudBotConnectorOnTick(object sender, EventArgs e)
        {
            try
            {
                if (App.AppCancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (!Const.IS_BOT_ENABLED)
                {
                    _dispatcherCloudBotConnector.Stop();
                    _dispatcherCloudBotConnector.IsEnabled = false;
                    return;
                }

                await CheckAndRestartCamerasAsync();

                TryConnectCloudIfNeeded();
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }


        private async Task CheckAndRestartCamerasAsync()
        {
            // Continues only if remote access is allowed in the saved settings, or the settings
            // flyout is open with its remote access toggle on.
            if (!ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed.GetValueOrDefault()
                && (!_flyoutSettings.IsOpen || !_remoteAccessControl.IsRemoteAccessAllowed))
            {
                return;
            }

            // When Cameras is null, the negated group is already true, so the method returns
            // before Count is read.
            if (!(Const.IS_BOT_ENABLED && MediaUtils.IsConnectedToInternet() && Cameras != null) || Cameras.Count <= 0)
            {
                return;
            }

            IList<long> cameraRestartIds = new List<long>();
            bool? remoteServerAvailable = null;
            bool remoteLinksRequestedThisTick = false;

            foreach (var cameraProperties in Cameras)
            {
                // A camera without RemoteInput triggers UpdateRemoteLiveView(false) at most once
                // per tick.
                if (string.IsNullOrEmpty(cameraProperties.RemoteInput))
                {
                    if (!remoteLinksRequestedThisTick)
                    {
                        UpdateRemoteLiveView(false);
                        remoteLinksRequestedThisTick = true;
                    }
                    continue;
                }

                // Receiver availability is probed once per tick, using the first camera that has a
                // RemoteInput, and the answer is reused. If it is unavailable, the loop stops for
                // every remaining camera.
                if (!remoteServerAvailable.HasValue) {
                    remoteServerAvailable = await MediaUtils.IsMediaReceiverAvailableAsync(
                        cameraProperties.RemoteInput, App.AppCancellationToken);
                }
                if (!remoteServerAvailable.Value)
                {
                    break;
                }

                // A camera that MediaEngine has marked as having an unavailable receiver is queued
                // for restart without a stream probe.
                var wasReceiverUnavailable = MediaEngine.dictionaryIsRemoteReceiverAvailable.ContainsKey(cameraProperties.Id)
                                             && !MediaEngine.dictionaryIsRemoteReceiverAvailable[cameraProperties.Id];
                if (wasReceiverUnavailable)
                {
                    cameraRestartIds.Add(cameraProperties.Id);
                }
                else
                {
                    // _dateTimeReceiverChecked is shared, so at most one metrics probe runs every
                    // 3 minutes across all cameras. If camera A is probed at minute 0, camera B is
                    // skipped at minute 1.
                    if ((DateTime.Now - _dateTimeReceiverChecked).TotalMinutes < 3)
                    {
                        continue;
                    }

                    var decoder = MediaStreamDecoder.GetCachedDecoder(cameraProperties.Id, cameraProperties.Path);
                    // Only cameras whose local decoder changed a frame within
                    // NETWORK_CHECK_TIMEOUT ms are probed. The timestamp is set only after this
                    // test passes, so a stalled camera does not use up the 3-minute slot.
                    if (decoder == null || decoder.PipedFrames == null || (DateTime.Now - decoder.PipedFrames.LastTimeFrameChanged).TotalMilliseconds > Const.NETWORK_CHECK_TIMEOUT)
                    {
                        continue;
                    }

                    _dateTimeReceiverChecked = DateTime.Now;

                    var urlMp4 = MediaUtils.GetRemoteViewLinkMp4(cameraProperties);

                    if (string.IsNullOrEmpty(urlMp4))
                    {
                        continue;
                    }

                    MediaUtils.StreamMetricsResult result = null;
                    try
                    {
                        // Prefers the camera's diagnostic JSON link and falls back to a URL
                        // derived from the MP4 link.
                        var urlJson = MediaUtils.GetRemoteDiagnosticLinkJson(cameraProperties);
                        if (string.IsNullOrEmpty(urlJson))
                        {
                            urlJson = MediaUtils.ConvertStreamUrlToJsonUrl(urlMp4);
                        }
                        result = await MediaUtils.GetStreamMetricsAsync(
                            urlJson,
                            Const.NETWORK_CHECK_TIMEOUT);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception);
                    }

                    var isRemoteStreamOk = false;
                    // result stays null when building the URL or fetching the metrics throws; no
                    // case then matches and the stream is treated as not OK.
                    switch (result?.Status)
                    {
                        case MediaUtils.StreamStatus.Success:
                            Console.WriteLine($"Битрейт: {result.Bitrate} bps, efps: {result.EffectiveFps}");
                            // A stream is rejected only when both values are low. For example,
                            // 3000 bps at 2 fps counts as OK, while 3000 bps at 0.5 fps does not.
                            if (result.Bitrate < 5000 && result.EffectiveFps < 1)
                            {
                                Logger.Error("Invalid remote stream (low bps/fps)");
                            }
                            else
                            {
                                isRemoteStreamOk = true;
                            }
                            break;
                        case MediaUtils.StreamStatus.Offline:
                            Logger.Error("Remote stream is offline");
                            break;
                        case MediaUtils.StreamStatus.Delay:
                            Logger.Error("Remote server 5 seconds delay: " + result.ErrorMessage);
                            break;
                        case MediaUtils.StreamStatus.HttpError:
                            Logger.Error("HTTP error: " + result.ErrorMessage);
                            break;
                        case MediaUtils.StreamStatus.ParseError:
                            Logger.Error("JSON parsing error: " + result.ErrorMessage);
                            break;
                    }
                    // A failed probe queues a restart only when the camera was previously recorded
                    // as available (true). A failure does not write false into the dictionary.
                    if (!isRemoteStreamOk)
                    {
                        if (MediaEngine.dictionaryIsRemoteViewLinkAvailable.ContainsKey(cameraProperties.Id) && MediaEngine.dictionaryIsRemoteViewLinkAvailable[cameraProperties.Id])
                        {
                            cameraRestartIds.Add(cameraProperties.Id);
                        }
                    }
                    else
                    {
                        // Stream is fine, update the status dictionary
                        if (MediaEngine.dictionaryIsRemoteViewLinkAvailable.ContainsKey(cameraProperties.Id))
                            MediaEngine.dictionaryIsRemoteViewLinkAvailable[cameraProperties.Id] = true;
                        else
                            MediaEngine.dictionaryIsRemoteViewLinkAvailable.Add(cameraProperties.Id, true);
                    }
                    result = null;
                }
            }

            // The list of camera ids is passed as the sender of CameraConnectionPropertiesChanged.
            if (cameraRestartIds.Count > 0)
            {
                CameraConnectionPropertiesChanged?.Invoke(cameraRestartIds, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Checks its guards in order: an attempt already running, the backoff time (which
        /// needReconnect bypasses), the bot being enabled, remote access, the internet, and an
        /// existing connection for this InstanceId. The connect itself runs on the thread pool and
        /// is not awaited.
        /// </summary>
        private void TryConnectCloudIfNeeded(bool needReconnect = false)
        {
            if (_isCloudConnecting)
            {
                return;
            }

            if (!needReconnect && DateTime.UtcNow < _nextCloudConnectAttemptUtc)
            {
                return;
            }

            if (!Const.IS_BOT_ENABLED)
            {
                return;
            }

            if (!(ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed.GetValueOrDefault()
                 || (_flyoutSettings.IsOpen && _remoteAccessControl.IsRemoteAccessAllowed)))
            {
                return;
            }

            if (!MediaUtils.IsConnectedToInternet())
            {
                return;
            }

            if (_cloudBotConnector != null && _cloudBotConnector.IsConnected
                && _cloudBotConnector.ApplicationId == App.InstanceId)
            {
                return;
            }

            // Set before Task.Run and cleared in finally, so later ticks return early while an
            // attempt is in flight.
            _isCloudConnecting = true;

            // The whole connect attempt, including building the camera list, is bounded by
            // NETWORK_CHECK_TIMEOUT, which is used here as milliseconds.
            var cts = new System.Threading.CancellationTokenSource(
                TimeSpan.FromMilliseconds(Const.NETWORK_CHECK_TIMEOUT));

            Task.Run(async () =>
            {
                try
                {
                    var wasSuccessful = await ConnectBotCloudInternalAsync(needReconnect, cts.Token);
                    // Success clears the backoff. A failure or a timeout sets the next attempt to
                    // 5 × CLOUD_CONNECTOR_CHECK_DELAY seconds later; with a delay of 30 s that is
                    // 150 s. Other exceptions leave the previous backoff time as it was.
                    _nextCloudConnectAttemptUtc = wasSuccessful
                        ? DateTime.MinValue
                        : DateTime.UtcNow + TimeSpan.FromSeconds(5 * Const.CLOUD_CONNECTOR_CHECK_DELAY);
                }
                catch (OperationCanceledException)
                {
                    Logger.Error("Cloud connection timed out.");
                    _nextCloudConnectAttemptUtc = DateTime.UtcNow + TimeSpan.FromSeconds(5 * Const.CLOUD_CONNECTOR_CHECK_DELAY);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                finally
                {
                    _isCloudConnecting = false;
                    cts.Dispose();
                }
            });
        }

        /// <summary>
        /// Returns true when a connector for this instance is connected. Any existing connector is
        /// closed first, unless it is still connected for this InstanceId and no reconnect was
        /// asked for. A cancellation callback closes the connector and sets it to null, so a
        /// timeout ends Connect early.
        /// </summary>
        private async Task<bool> ConnectBotCloudInternalAsync(bool needReconnect, System.Threading.CancellationToken cancellationToken)
        {
            if (!Const.IS_BOT_ENABLED)
            {
                // Runs off the UI thread, so the remote access tab is hidden through the
                // dispatcher.
                await Dispatcher.InvokeAsync(() =>
                {
                    _tabRemoteAccess.Visibility = Visibility.Collapsed;
                });
                return false;
            }

            if (_cloudBotConnector != null)
            {
                if (_cloudBotConnector.IsConnected && !needReconnect
                    && _cloudBotConnector.ApplicationId == App.InstanceId)
                {
                    return true;
                }

                _cloudBotConnector.Close();
                _cloudBotConnector = null;
            }

            _cloudBotConnector = new CloudConnector();

            using (cancellationToken.Register(() =>
            {
                _cloudBotConnector?.Close();
                _cloudBotConnector = null;
            }))
            {
                try
                {
                    // Clearing the cache makes the camera list reload from config. Each camera is
                    // mapped to a bridge camera with its id as a string.
                    CameraProperties.ClearCache();

                    IList<CameraProperties> listCamerasFromConfig = CameraProperties.GetCamerasFromConfig();
                    var listCamerasForBridge = new List<SelleZa.Bridge.Domain.Camera>();
                    foreach (var camera in listCamerasFromConfig)
                    {
                        listCamerasForBridge.Add(
                            new SelleZa.Bridge.Domain.Camera
                            {
                                Id = camera.Id.ToString(),
                                Name = camera.Name,
                                OrderNumber = camera.OrderNum,
                                IsEnabled = camera.IsEnabled

                            });
                    }

                    // Read from app settings; when this is missing or empty, a built-in default
                    // address is used.
                    var  remoteAccessApi = ConfigurationManager.AppSettings["RemoteAccessApi"];

                    // _cloudBotConnector may have been set to null by cancellation
                    if (_cloudBotConnector == null) return false;

                    // Authentication is requested only when it is required and a non-empty token
                    // is set.
                    var isConnected = await _cloudBotConnector.Connect(
                        App.InstanceId,
                        string.IsNullOrEmpty(remoteAccessApi) ? "https://bridge.example/" : remoteAccessApi,
                        ApplicationProperties.RemoteAccessSettings.IsAuthRequired.GetValueOrDefault() && !string.IsNullOrEmpty(ApplicationProperties.RemoteAccessSettings.AuthToken),
                        ApplicationProperties.RemoteAccessSettings.AuthToken,
                        GetCloudToken(needReconnect), ProductVersion, listCamerasForBridge);

                    Logger.Error("CloudConnector isConnected: " + isConnected);
                    if (!isConnected)
                    {
                        _cloudBotConnector = null;
                        return false;
                    }

                    return true;
                }
                catch (OperationCanceledException)
                {
                    _cloudBotConnector = null;
                    throw;
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                    _cloudBotConnector = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Does nothing when no connector exists; errors from Close are logged, not thrown.
        /// </summary>
        private void DisconnectBotCloud()
        {
            try
            {
                if (_cloudBotConnector != null)
                {
                    _cloudBotConnector.Close();
                    _cloudBotConnector = null;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        #endregion CloudBotConnector


        #endregion EventHandlers
    }
}
