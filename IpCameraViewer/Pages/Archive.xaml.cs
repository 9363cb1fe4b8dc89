/*
 * Shows one camera's recorded video archive and plays its files. A BackgroundWorker scans the
 * archive folder into time-ordered Records, one DateRange per record in Ranges, a calendar with
 * blackout days and a per-day grid, and the grid's selected record is loaded into _mediaBox. A 50
 * ms DispatcherTimer keeps the clock and position slider in step with playback, while slider,
 * seek, speed and volume handlers feed back into the media element. A FileSystemWatcher triggers
 * reloads when archive files appear or vanish, and a second worker checks the temp folder for
 * unfinished recordings, polled every 5 s while any exist. Every piece shares the volatile
 * _isLeaving flag, which PrepareToLeavePage sets before it tears down timers, handlers, the
 * watcher and the media. The constructor needs a nonzero camera id with known properties, and
 * Page_Loaded must create the workers and timers before anything starts them.
 */
using IPCameraViewer.Tools;
using IpCameraViewer.Control;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Data;
using Monitoring;
using System.Windows.Media;

namespace IpCameraViewer.Pages
{
    public partial class Archive : Page, INotifyPropertyChanged
    {
        #region Class members and constructors

        /// <summary>
        /// Read by the load worker's thread inside LoadMediaFiles and by queued dispatcher
        /// callbacks, and set on the UI thread by PrepareToLeavePage; volatile so the worker sees
        /// the change promptly. Nothing in this class sets it back to false, so after teardown
        /// every guarded callback returns early.
        /// </summary>
        private volatile bool _isLeaving;

        /// <summary>
        /// Empty ObservableCollection until the first load completes; the Records setter then
        /// replaces it with the list LoadRecords builds, ordered by creation time. Navigation
        /// relies on that order, because previous and next are found as IndexOf(CurrentRecord)
        /// minus or plus one.
        /// </summary>
        private IList<Record> _records = new ObservableCollection<Record>();
        /// <summary>
        /// Rebuilt on each completed load with one range per record, from its start to start plus
        /// duration; whether it holds any entries decides if the play controls are enabled.
        /// </summary>
        private IList<DateRange> _ranges = new ObservableCollection<DateRange>();
        private bool _isRecursiveDateChange;
        /// <summary>
        /// Backing field of CurrentDateTime, the wall-clock time of the frame on show: record start
        /// plus media position.
        /// </summary>
        private DateTime _currentDateTime;
        private Cursor _cursorOpenHand;
        private Cursor _cursorClosedHand;
        private string _lastScreenPath;

        private readonly IpCameraViewer.Tools.CameraProperties _cameraProperties;
        private readonly long _cameraId;

        private System.ComponentModel.BackgroundWorker backWorker_LoadRecords;
        private System.ComponentModel.BackgroundWorker backWorker_CheckCopyingInProgress;

        /// <summary>
        /// Ticks every 50 ms while the page is alive and drives UpdateTimePanelSafe through
        /// DispatcherMediaBoxTimer_Tick.
        /// </summary>
        private DispatcherTimer _dispatcherMediaBoxTimer;
        /// <summary>
        /// Ticks every 5 s, but only while a copy or conversion is reported in progress; each tick
        /// reruns CheckCopyingInProgress, which stops the timer once nothing is pending.
        /// </summary>
        private DispatcherTimer _dispatcherNewFilesConverting;

        private FileSystemWatcher _fileSystemWatcher;
        /// <summary>
        /// False until the first load's second UI phase finishes. FileSystemWatcher_Changed ignores
        /// events until then, and a completed load whose record count is unchanged still builds the
        /// calendar and scene while it is false, which covers a first load that finds no records.
        /// </summary>
        private bool _isRecordLoaded;
        private DateTime _lastTimeMediaPositionChanged = DateTime.Now;
        /// <summary>
        /// Set when media opens; DateTime.MinValue means nothing has opened yet, and the MediaEnded
        /// log then prints -1 as the elapsed time.
        /// </summary>
        private DateTime _mediaOpenedAtUtc = DateTime.MinValue;

        /// <summary>
        /// A failed open is reloaded at most this many times, each after MEDIA_OPEN_RETRY_DELAY_MS;
        /// the count is reset by SetCurrentMedia and by a successful open.
        /// </summary>
        private const int MEDIA_OPEN_MAX_RETRIES = 2;
        private const int MEDIA_OPEN_RETRY_DELAY_MS = 400;
        /// <summary>
        /// Keeps at most one UpdateTimePanelSafe call queued on the dispatcher, so slow UI frames
        /// do not pile up timer work.
        /// </summary>
        private bool _isTimeUpdatePending = false;
        /// <summary>
        /// Last position shown while playing; a read that moved less than 10 ms from it is skipped.
        /// </summary>
        private TimeSpan _lastDisplayedPosition = TimeSpan.Zero;
        /// <summary>
        /// Raised around the timer's own write to the slider, so _positionSlider_ValueChanged does
        /// not treat that write as a user seek, which would pause and reposition the media.
        /// </summary>
        private bool _isUpdatingFromTimer = false;
        /// <summary>
        /// True between the slider's DragStarted and DragCompleted; the timer stops moving the
        /// slider, and value changes go through the seek debounce timer instead of seeking at once.
        /// </summary>
        private bool _isSliderDragging = false;
        /// <summary>
        /// Set when the record changes while video was playing; _mediaBox_OnMediaOpened consumes it
        /// and starts playback of the new file. _mediaBox_OnMediaFailed clears it and restores it
        /// only when it retries.
        /// </summary>
        private bool _shouldAutoPlay = false;
        /// <summary>
        /// Blocks re-entry into PreviousRange_Click and NextRange_Click during their 300 ms delay,
        /// so fast repeated clicks move one record at a time.
        /// </summary>
        private bool _isNavigating = false;
        private int _mediaOpenRetryCount = 0;

        /// <summary>
        /// Restarted on every volume change and saves the settings once, 500 ms after the last
        /// change, instead of on every slider step.
        /// </summary>
        private DispatcherTimer _volumeSaveDebounceTimer;

        /// <summary>
        /// During a drag each value change restarts this 16 ms timer, so the media seeks only once
        /// the thumb rests for a moment, plus a final seek in DragCompleted.
        /// </summary>
        private DispatcherTimer _sliderSeekDebounceTimer;
        /// <summary>
        /// Volume saved when a drag starts; the media is muted while scrubbing and this value is
        /// restored when the drag ends.
        /// </summary>
        private double _volumeBeforeDrag;
        /// <summary>
        /// Raised by the 10-second seek buttons around their slider write, so the resulting
        /// ValueChanged seeks without pausing playback.
        /// </summary>
        private bool _isSeekButtonActive = false;

        /// <summary>
        /// Speed button cycle: 1, 2, 4, 8, 0.5, then back to 1. Index 0 (normal speed) is the
        /// fallback when a saved speed is not in the list.
        /// </summary>
        private static readonly double[] _speedSteps = { 1.0, 2.0, 4.0, 8.0, 0.5 };
        private int _speedIndex = 0;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Throws before InitializeComponent when the id is 0 or the camera has no properties, so
        /// no page is built for an unknown camera. The Ctrl+C and Ctrl+S handlers hooked on the
        /// main window here are removed in PrepareToLeavePage.
        /// </summary>
        public Archive(long cameraId)
        {
            _cameraId = cameraId;
            if (_cameraId == 0)    // no camera selected
            {
                throw new Exception(Properties.Resources.Archive_CameraId_Error);
            }

            _cameraProperties = IpCameraViewer.Tools.CameraProperties.GetInstance(_cameraId, true);
            if (_cameraProperties == null)
            {
                throw new Exception(string.Format(Properties.Resources.LiveView_CameraProperties_Error, _cameraId));
            }

            InitializeComponent();

            // Named controls only exist after InitializeComponent, so this and LeftPanelShowHide
            // must follow it.
            _labelCameraName.Content = _cameraProperties.Name;

            LeftPanelShowHide();

            ParentWindow.ExecutedCtrlC += CommandBinding_Executed_Ctrl_C;
            ParentWindow.ExecutedCtrlS += CommandBinding_Executed_Ctrl_S;

            // Each user action on this page resets the main window's IdleSinceDateTime to now;
            // starting playback sets it to DateTime.MaxValue instead.
            ParentWindow.IdleSinceDateTime = DateTime.Now;
        }

        /// <summary>
        /// A load within Const.RDP_EVENT_TIMEOUT milliseconds of MainWindow.SessionSwitchTime does
        /// nothing; Page_Unloaded has the same guard, so a session switch skips both teardown and
        /// re-initialisation and the page keeps its state.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if ((DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds < Const.RDP_EVENT_TIMEOUT)
            {
                Logger.DebugOut("RDP Archive.Page_Loaded delay: " + (DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds.ToString());
                return;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            SaveDefaults();
            InitCursors();
            InitSound();
            InitSpeed();
            InitTimeLine();
            InitEventHandlers();

            // Creates the load worker, so it must come before RunWorkerAsync on the next line.
            InitRecordsList();
            // No argument is passed, so DoWork starts scanning without the initial sleep.
            backWorker_LoadRecords.RunWorkerAsync();
            // Loading overlay; hidden in the finally block of the load's second UI phase.
            _rectLoadingPath.Visibility = Visibility.Visible;

            InitMediaBoxTimer();
            InitNewFilesConvertingTimer();
            InitCopyingInProgressChecker();

            // Shows the in-progress panel at once if unfinished temp files already exist for this
            // camera.
            CheckCopyingInProgress();

            // Queued at Background priority, so the main window's temp-video work runs only after
            // the page has loaded and rendered.
            Dispatcher.BeginInvoke(new Action(() => ParentWindow.TimeToProcessAndCleanTempVideo()), System.Windows.Threading.DispatcherPriority.Background);
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            Logger.Info("[NAV] Archive.Page_Loaded: " + sw.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Builds the record-load worker. DoWork scans the archive off the UI thread; completion
        /// then updates the UI in two dispatcher phases: first ranges and Records, then, queued at
        /// Background priority, calendar, grid, scene and loading overlay. Page_Loaded starts it
        /// without a delay, FileSystemWatcher_Changed with 0 and FileSystemWatcher_Deleted with
        /// 1000 ms, each only when it is not already busy.
        /// </summary>
        private void InitRecordsList()
        {
            backWorker_LoadRecords = new System.ComponentModel.BackgroundWorker();
            backWorker_LoadRecords.WorkerSupportsCancellation = true;
            backWorker_LoadRecords.DoWork += delegate (object obj, System.ComponentModel.DoWorkEventArgs args)
            {
                // An int argument is a delay in milliseconds; sleeping here gives the file system
                // time to settle before a rescan, such as the 1000 ms passed after a deletion.
                if (args.Argument != null && args.Argument is int)
                {
                    int delay = (int)args.Argument;
                    System.Threading.Thread.Sleep(delay);
                }

                System.ComponentModel.BackgroundWorker worker = obj as System.ComponentModel.BackgroundWorker;
                // Cancellation is checked only once, before the scan; a scan already under way
                // stops through the _isLeaving checks inside LoadMediaFiles.
                if (worker != null && worker.CancellationPending)
                {
                    args.Cancel = true;
                }
                else
                    args.Result = LoadRecords();
            };
            backWorker_LoadRecords.RunWorkerCompleted += delegate (object obj, System.ComponentModel.RunWorkerCompletedEventArgs args)
            {
                // After teardown the result is discarded, so no controls of a page that is leaving
                // are touched.
                if (_isLeaving)
                {
                    return;
                }

                var swComplete = System.Diagnostics.Stopwatch.StartNew();
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    IList<Record> records = (IList<Record>)args.Result;

                    // Only the number of records is compared. For example, a first load that finds
                    // 5 files compares 0 with 5 and takes the full-refresh branch, while a file
                    // that is replaced by another with the same count takes the lighter branch.
                    bool isRecordsCounterChanged = !(Records.Count() == records.Count());

                    _ranges.Clear();
                    foreach (Record record in records)
                    {
                        // Returning here leaves the Invoke lambda before Records is replaced, so a
                        // page that starts leaving mid-rebuild keeps its old list.
                        if (_isLeaving)
                        {
                            return;
                        }
                        try
                        {
                            // A record that fails to give its start or duration is logged and
                            // skipped, so one bad file does not stop the others from getting
                            // ranges.
                            _ranges.Add(new DateRange(record.GetCreated(), record.GetCreated().Add(record.DurationTimeSpan)));
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e);
                        }
                    }

                    // Records is replaced before sorting; SortRecords only acts on a List<Record>,
                    // which is what LoadRecords returns.
                    Records = records;
                    SortRecords();

                    long phase1Ms = swComplete.ElapsedMilliseconds;

                    // очередной UI batch: таймлайн + конечный статус
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_isLeaving) return;
                        try
                        {
                            if (isRecordsCounterChanged)
                            {
                                UpdateCalendar();
                                // When the selected day is the newest record's day, where new
                                // files land, rebinding the grid through CurrentDayRecords can
                                // drop the selection; the selected record's start time and the
                                // media position are captured first and restored after the rebind.
                                if (Records.Count() > 0 && SelectedDate == Records[Records.Count() - 1].GetCreated().Date)
                                {
                                    TimeSpan currentMediaPos = _mediaBox.Position;
                                    DateTime? uid = null;
                                    if (_gridFiles.SelectedItem is Record)
                                        uid = ((Record)_gridFiles.SelectedItem).GetCreated();
                                    NotifyPropertyChanged("CurrentDayRecords");
                                    if (uid.HasValue)
                                        RestoreMediaPositionForNewFile(uid.Value, currentMediaPos);
                                }
                                else
                                    NotifyPropertyChanged("CurrentDayRecords");

                                NotifyPropertyChanged("IsMovieAvailable");
                                EnablePlayControls(Ranges.Count > 0);
                                // The scene overlays switch between video, "no media" and "need
                                // path" according to the new record count.
                                InitMainScene();
                            }
                            else
                            {
                                // With an unchanged count the grid is not rebound, but file paths
                                // of the listed records may have changed, so
                                // RestoreMediaPositionForNewFile copies them and reselects the
                                // current record at its position.
                                if (_gridFiles.SelectedItem is Record)
                                {
                                    RestoreMediaPositionForNewFile(((Record)_gridFiles.SelectedItem).GetCreated(), _mediaBox.Position);
                                }

                                // First completed load that found the same count as the initial
                                // empty list, normally zero records, still needs the calendar,
                                // controls and scene set up once.
                                if (!_isRecordLoaded)
                                {
                                    UpdateCalendar();
                                    NotifyPropertyChanged("IsMovieAvailable");
                                    EnablePlayControls(Ranges.Count > 0);
                                    InitMainScene();
                                }
                            }

                            // Set only after the UI phase runs; until then
                            // FileSystemWatcher_Changed ignores file events.
                            _isRecordLoaded = true;
                        }
                        finally
                        {
                            _rectLoadingPath.Visibility = Visibility.Collapsed;
                            Logger.Info("[NAV] Archive records: " + (records != null ? records.Count : 0) + " recs, phase1 " + phase1Ms + " ms, phase2 " + swComplete.ElapsedMilliseconds + " ms total");
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }));
            };
        }

        /// <summary>
        /// Matches records by start time, which serves as the record's key here. For each grid row
        /// with the same start as a record of the current day, the row's FilePath is taken from the
        /// new record so the row object keeps its identity; the row whose start equals
        /// recordToRestoreUid is reselected and the media position restored. Every row is compared
        /// with every record of the day.
        /// </summary>
        private void RestoreMediaPositionForNewFile(DateTime recordToRestoreUid, TimeSpan mediaPos)
        {
            if (_gridFiles.Items.Count > 0)
            {
                IList<Record> currentDayRecords = CurrentDayRecords;
                foreach (object item in _gridFiles.Items)
                {
                    foreach (Record newRecord in currentDayRecords)
                    {
                        Record record = (Record)item;
                        if (newRecord.GetCreated() == record.GetCreated())
                        {
                            if (record.FilePath != newRecord.FilePath)
                            {
                                record.FilePath = newRecord.FilePath;
                            }

                            if (record.GetCreated() == recordToRestoreUid)
                            {
                                _gridFiles.SelectedItem = item;

                                // после смены источника подождать до появления ютега
                                Application.Current.Dispatcher.InvokeAsync(new Action(() =>
                                    {
                                        // Queued at Normal priority so that, when the reselection
                                        // queues SetCurrentMedia through
                                        // PushCurrentRecordToMediaBox, this runs after that
                                        // method's reset of the position to zero.
                                        _mediaBox.Position = mediaPos;
                                    }), System.Windows.Threading.DispatcherPriority.Normal);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads two cursor files from the application's pack resources; the SwitchCursor handlers
        /// put them on Mouse.OverrideCursor.
        /// </summary>
        private void InitCursors()
        {
            var pic = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/closedhand.cur", UriKind.Absolute));
            _cursorClosedHand = new Cursor(pic.Stream);

            pic = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/openhand.cur", UriKind.Absolute));
            _cursorOpenHand = new Cursor(pic.Stream);
        }

        /// <summary>
        /// Loads a file into _mediaBox paused on its first frame. An equal Uri returns at once,
        /// keeping the current position. MediaEnded is detached while the source changes, so
        /// replacing a source cannot fire PlayNextVideo. The finally block removes and then adds
        /// the handler, which leaves exactly one subscription on every path, including the early
        /// return.
        /// </summary>
        private void SetCurrentMedia(Uri url)
        {
            try
            {
                if (_mediaBox.Source != null && url != null && _mediaBox.Source.Equals(url))
                {
                    return;
                }
                // A new source starts with a fresh retry budget for _mediaBox_OnMediaFailed.
                _mediaOpenRetryCount = 0;
                try
                {
                    _mediaBox.Pause();
                }
                catch (Exception exPause)
                {
                    Logger.DebugOut("SetCurrentMedia: pause failed: " + exPause.Message);
                }
                // Временно отписываем
                _mediaBox.MediaEnded -= _mediaBox_OnMediaEnded;

                _mediaBox.Source = url;
                _mediaBox.Position = new TimeSpan(0);
                // Play followed at once by Pause makes the element open the file and show its
                // first frame without starting playback; playback begins later through
                // _shouldAutoPlay or a play command.
                _mediaBox.Play();   // для предзагрузки первого кадра
                _mediaBox.Pause();

                // The slider value is mapped to the 0..1 media volume; for example, 50 on a slider
                // with Maximum 100 gives 0.5.
                _mediaBox.Volume = (_soundVolume.Value / _soundVolume.Maximum);
                _mediaBox.Opacity = 1;

                // Rotation and mirroring depend on the new source's extension, so bindings are
                // refreshed for each new file.
                NotifyPropertyChanged("CameraRotateAngle");
                NotifyPropertyChanged("CameraReflectValueX");
                NotifyPropertyChanged("CameraReflectValueY");
                NotifyPropertyChanged("PlayButtonVisibility");
                NotifyPropertyChanged("PauseButtonVisibility");
            }
            catch (Exception)
            {
                // Any failure while swapping sources shows the broken-video panel with the file
                // name, or "null" when no Uri was given.
                ShowVideoBroken(string.Format(Properties.Resources.Archive_PlaybackFailed_Warning, url != null ? Path.GetFileName(url.LocalPath) : "null"));
            }
            // Подписываемся
            finally
            {
                _mediaBox.MediaEnded -= _mediaBox_OnMediaEnded;
                _mediaBox.MediaEnded += _mediaBox_OnMediaEnded;
            }
        }

        private void InitTimeLine()
        {
        }

        private void InitEventHandlers()
        {
            // Watching the grid's default view catches every rebinding of its rows; the handler
            // selects the first row when nothing is selected.
            CollectionView _view = (CollectionView)CollectionViewSource.GetDefaultView(_gridFiles.Items);
            ((INotifyCollectionChanged)_view).CollectionChanged += _gridFiles_CollectionChanged;

            // Called when Move / FullSize button clicked
            ParentWindow.ViewModeChanged += ParentWindow_ViewModeChanged;
            ParentWindow.Closing += ParentWindow_Closing;

            // The watcher only exists when the archive folder existed at page load; otherwise
            // there are no live updates until the page is opened again.
            if (!String.IsNullOrEmpty(ArchivePath) && new DirectoryInfo(ArchivePath).Exists)
            {
                _fileSystemWatcher = new FileSystemWatcher();
                _fileSystemWatcher.Path = ArchivePath;
                _fileSystemWatcher.Filter = "*.*";
                // Changed and Created share one handler, so a new file and one still growing are
                // both checked with WaitForFileReadyAsync.
                _fileSystemWatcher.Changed += FileSystemWatcher_Changed;
                _fileSystemWatcher.Created += FileSystemWatcher_Changed;
                _fileSystemWatcher.Deleted += FileSystemWatcher_Deleted;
                _fileSystemWatcher.EnableRaisingEvents = true;
                // Subfolders are watched too, matching LoadMediaFiles, which scans them
                // recursively.
                _fileSystemWatcher.IncludeSubdirectories = true;
            }
        }

        /// <summary>
        /// Runs on a watcher thread and may fire several times for one file; each event starts its
        /// own wait. Only files ending in Const.VIDEO_ARCHIVE_FILE_EXTENSION or
        /// Const.RTSP_CALM_DOWN_FILE_EXTENSION count, and only after the first load and before
        /// teardown. A ready file queues an immediate reload unless one is already running; the 5 s
        /// poll timer is stopped when the file is ready and started when it is not.
        /// </summary>
        private async void FileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (_isRecordLoaded && !_isLeaving && (e.FullPath.EndsWith(Const.VIDEO_ARCHIVE_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase) || e.FullPath.EndsWith(Const.RTSP_CALM_DOWN_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase)))
                {
                    // Ждем готовности файла (завершения копирования)
                    bool isReady = await WaitForFileReadyAsync(e.FullPath, maxWaitSeconds: 30, stabilitySeconds: 1);

                    if (isReady)
                    {
                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Checked on the UI thread, so the IsBusy test and the start cannot
                            // interleave with another queued start; a request arriving while a
                            // load is running is dropped.
                            if (!backWorker_LoadRecords.IsBusy && !_isLeaving)
                                backWorker_LoadRecords.RunWorkerAsync(0);
                        }), System.Windows.Threading.DispatcherPriority.Normal);
                    }

                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (isReady)
                        {
                            // Файл готов, обновляем интерфейс
                            if (_dispatcherNewFilesConverting != null && _dispatcherNewFilesConverting.IsEnabled)
                            {
                                _dispatcherNewFilesConverting.Stop();
                                _dispatcherNewFilesConverting.IsEnabled = false;
                            }
                        }
                        else
                        {
                            // Файл все еще обрабатывается, показываем индикатор
                            if (_dispatcherNewFilesConverting != null && !_dispatcherNewFilesConverting.IsEnabled)
                            {
                                _dispatcherNewFilesConverting.IsEnabled = true;
                                _dispatcherNewFilesConverting.Start();
                            }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Normal);

                    // Runs after the wait as well, so the in-progress panel reflects the temp
                    // folder once the new file has settled.
                    CheckCopyingInProgress();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void CheckIfFilePlayedHasChanged()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (_mediaBox.Source != null)
                {
                    string pathArchFile = _mediaBox.Source.LocalPath;
                    if (pathArchFile.ToLower().EndsWith(Const.RTSP_CALM_DOWN_FILE_EXTENSION))
                    {
                        string filePath = pathArchFile.Replace(Const.RTSP_CALM_DOWN_FILE_EXTENSION, Const.VIDEO_ARCHIVE_FILE_EXTENSION);
                        var fi = new FileInfo(filePath);
                        // NEVER use MediaElement / VLC.dynamic_wpf for checking files
                        // on unused camera files, causes hanging
                        if (fi.Exists && MediaUtils.GetMediaDuration(filePath).HasValue)
                        {
                            CurrentRecord.FilePath = filePath;
                            PushCurrentRecordToMediaBox();
                        }
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        private void UpdateCalendarInBackGround()
        {
        }

        /// <summary>
        /// Ждет готовности файла, проверяя его стабильность и возможность открытия.
        /// </summary>
        /// <param name="filePath">Путь к файлу.</param>
        /// <param name="maxWaitSeconds">Максимальное время ожидания.</param>
        /// <param name="stabilitySeconds">Время, в течение которого размер файла не должен меняться.</param>
        /// <returns>True, если файл готов к использованию; False в случае таймаута.</returns>
        private async Task<bool> WaitForFileReadyAsync(string filePath, int maxWaitSeconds = 30, int stabilitySeconds = 1)
        {
            try
            {
                var startTime = DateTime.Now;
                long lastSize = -1;
                DateTime lastSizeChange = DateTime.Now;

                while ((DateTime.Now - startTime).TotalSeconds < maxWaitSeconds)
                {
                    try
                    {
                        var fi = new FileInfo(filePath);
                        if (!fi.Exists)
                        {
                            await Task.Delay(200);
                            continue;
                        }

                        // проверяем, занят ли файл
                        if (MediaUtils.IsFileLocked(fi))
                        {
                            await Task.Delay(200);
                            continue;
                        }

                        // размер файла
                        long currentSize = fi.Length;
                        if (currentSize != lastSize)
                        {
                            lastSize = currentSize;
                            lastSizeChange = DateTime.Now;
                            await Task.Delay(300);
                            continue;
                        }

                        // проверяем, стабилен ли файл в течение указанного времени
                        if ((DateTime.Now - lastSizeChange).TotalSeconds < stabilitySeconds)
                        {
                            await Task.Delay(300);
                            continue;
                        }

                        // пробуем получить длительность - если получается, значит файл готов
                        var duration = MediaUtils.GetMediaDuration(filePath);
                        if (duration.HasValue && duration.Value.TotalSeconds > 2)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }

                    // Reached when the duration is missing or too short, or after a logged error;
                    // the loop then tries again until the overall limit.
                    await Task.Delay(500);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Any deletion under the folder, whatever its extension, queues a rescan after 1000 ms,
        /// unless a load is already running or the page is leaving.
        /// </summary>
        private void FileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isLeaving)
                    return;

                if (!backWorker_LoadRecords.IsBusy)
                {
                    backWorker_LoadRecords.RunWorkerAsync(1000);
                }
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Builds the worker that decides whether recordings for this camera are still being
        /// written or converted. DoWork lists the temp video folder recursively and keeps paths
        /// containing the camera id followed by an underscore. MJPEG temp files count as partial
        /// when there are fewer .txt files than MJPEG files: 3 MJPEG with 2 .txt is partial, 3 with
        /// 3 is not. Any RTSP temp file counts as partial.
        /// </summary>
        private void InitCopyingInProgressChecker()
        {
            backWorker_CheckCopyingInProgress = new BackgroundWorker();
            backWorker_CheckCopyingInProgress.DoWork += delegate (object obj, DoWorkEventArgs args)
            {
                string currentCameraFilePrefix = _cameraId.ToString() + "_";
                string tempFolder = MediaUtils.GetTempVideoFolder(null);

                string[] videoTempMjpegFiles =
                    Directory.GetFiles(tempFolder, "*.*", SearchOption.AllDirectories)
                    .Where(s => s.Contains(currentCameraFilePrefix))
                    .Where(s => s.EndsWith(Const.MJPEG_TEMP_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase)).ToArray();

                string[] videoTempRtspFiles =
                    Directory.GetFiles(tempFolder, "*.*", SearchOption.AllDirectories)
                    .Where(s => s.Contains(currentCameraFilePrefix))
                    .Where(s => s.EndsWith(Const.RTSP_TEMP_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase)).ToArray();

                string[] txtStopFiles =
                    Directory.GetFiles(tempFolder, "*.*", SearchOption.AllDirectories)
                    .Where(s => s.Contains(currentCameraFilePrefix))
                    .Where(s => s.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).ToArray();

                bool HasPartialMjpeg = (videoTempMjpegFiles != null && videoTempMjpegFiles.Length > 0) && (txtStopFiles == null || txtStopFiles.Length < videoTempMjpegFiles.Length);
                bool HasPartialRtsp = (videoTempRtspFiles != null && videoTempRtspFiles.Length > 0);

                args.Result = HasPartialMjpeg || HasPartialRtsp;
            };

            // An exception in DoWork, such as a missing temp folder, arrives in args.Error and is
            // only logged, leaving the panel and timer as they were.
            backWorker_CheckCopyingInProgress.RunWorkerCompleted += delegate (object obj, RunWorkerCompletedEventArgs args)
            {
                try
                {
                    if (args.Error != null)
                    {
                        Logger.Error(args.Error);
                        return;
                    }
                    // Completion can run off the UI thread when the check was started from a
                    // watcher callback, so UI work is dispatched. Copying starts the 5 s poll
                    // timer and its absence stops it, so polling continues exactly until a check
                    // finds nothing pending.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var flag = (bool)args.Result;
                        ShowCopyingInProgress(flag);
                        if (_dispatcherNewFilesConverting != null)
                        {
                            if (flag && !_dispatcherNewFilesConverting.IsEnabled)
                            {
                                _dispatcherNewFilesConverting.IsEnabled = true;
                                _dispatcherNewFilesConverting.Start();
                            }
                            else if (!flag && _dispatcherNewFilesConverting.IsEnabled)
                            {
                                _dispatcherNewFilesConverting.Stop();
                                _dispatcherNewFilesConverting.IsEnabled = false;
                            }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            };
        }

        /// <summary>
        /// Only one check runs at a time; a request while one is running is dropped, and the
        /// running check's result covers it.
        /// </summary>
        private void CheckCopyingInProgress()
        {
            try
            {
                if (!backWorker_CheckCopyingInProgress.IsBusy)
                {
                    backWorker_CheckCopyingInProgress.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void ShowCopyingInProgress(bool isCopying)
        {
            if (isCopying)
            {
                _panelEncodingInProgress.Visibility = Visibility.Visible;
            }
            else
            {
                _panelEncodingInProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// With records, the video, date and camera name overlays show; without any, a blank
        /// ArchivePath shows the "need path" overlay and an existing path the "no media" overlay.
        /// The progress overlay is hidden either way.
        /// </summary>
        private void InitMainScene()
        {
            if (_cameraProperties == null) return;

            if (Records.Count > 0)
            {
                _rectNoMedia.Visibility = Visibility.Collapsed;
                _rectNeedPath.Visibility = Visibility.Collapsed;

                _rectImage.Visibility = Visibility.Visible;
                _rectCurrentDateTime.Visibility = Visibility.Visible;
                _rectCameraName.Visibility = Visibility.Visible;

                _rectProgress.Visibility = Visibility.Collapsed;
            }
            else
            {
                _rectNeedPath.Visibility = Visibility.Collapsed;
                _rectNoMedia.Visibility = Visibility.Collapsed;

                _rectImage.Visibility = Visibility.Collapsed;
                if (string.IsNullOrWhiteSpace(ArchivePath))
                {
                    _rectNeedPath.Visibility = Visibility.Visible;
                }
                else
                {
                    _rectNoMedia.Visibility = Visibility.Visible;
                }

                _rectCurrentDateTime.Visibility = Visibility.Collapsed;
                _rectCameraName.Visibility = Visibility.Collapsed;

                _rectProgress.Visibility = Visibility.Collapsed;
            }
            NotifyPropertyChanged("BackRangeEnabled");
            NotifyPropertyChanged("ForwardRangeEnabled");
            NotifyPropertyChanged("IsMovieAvailable");
        }

        /// <summary>
        /// The handler is hooked before the value is set, so the initial value also reaches the
        /// media; it stores the same percentage back, which leaves the setting unchanged and starts
        /// no save.
        /// </summary>
        private void InitSound()
        {
            _soundVolume.VolumeChanged += SoundVolume_VolumeChanged;
            try
            {
                // A stored -1 means no saved volume, and Const.SOUND_DEFAULT_VOLUME is used. The
                // percentage is scaled to the slider range with float division: 40 with Maximum
                // 100 gives 40, where integer division would give 0.
                _soundVolume.Value = (Properties.Settings.Default.SoundVolume != -1 ? Properties.Settings.Default.SoundVolume : Const.SOUND_DEFAULT_VOLUME) / (float)100 * _soundVolume.Maximum;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Restores the saved speed only when it equals one of _speedSteps exactly; for example, a
        /// saved 4 gives index 2, while any other value falls back to index 0, normal speed.
        /// </summary>
        private void InitSpeed()
        {
            double saved = Properties.Settings.Default.PlaybackSpeed;
            _speedIndex = 0;
            for (int i = 0; i < _speedSteps.Length; i++)
            {
                if (_speedSteps[i] == saved) { _speedIndex = i; break; }
            }
            _mediaBox.SpeedRatio = _speedSteps[_speedIndex];
            _speedText.Text = FormatSpeed(_speedSteps[_speedIndex]);
            UpdateSpeedColor(_speedSteps[_speedIndex]);
        }

        private string FormatSpeed(double speed)
        {
            // Normal speed shows "X1"; others use the "0.#" format in the current culture, so 2
            // shows "X2" and 0.5 shows "X0.5", or "X0,5" where the culture uses a comma.
            return speed == 1 ? "X1" : "X" + speed.ToString("0.#");
        }

        private void UpdateSpeedColor(double speed)
        {
            // Speeds above 1 and below 1 each get their own colour; normal speed is white.
            if (speed > 1)
                _speedText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ff9a00"));
            else if (speed < 1)
                _speedText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#58cf39"));
            else
                _speedText.Foreground = System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// Advances through the speed cycle with wrap-around, so 0.5 goes back to 1, applies it to
        /// the media at once and saves it as the default for the next visit.
        /// </summary>
        private void ButtonSpeed_Click(object sender, RoutedEventArgs e)
        {
            _speedIndex = (_speedIndex + 1) % _speedSteps.Length;
            double speed = _speedSteps[_speedIndex];
            _mediaBox.SpeedRatio = speed;
            Logger.Info("[PLAY] speed set: " + speed + "x");
            _speedText.Text = FormatSpeed(speed);
            UpdateSpeedColor(speed);
            Properties.Settings.Default.PlaybackSpeed = speed;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Creates the 50 ms position timer, about 20 updates a second, and the two debounce timers
        /// used by the volume and slider handlers; the debounce timers start only when those
        /// handlers restart them.
        /// </summary>
        private void InitMediaBoxTimer()
        {
            _dispatcherMediaBoxTimer = new DispatcherTimer();
            _dispatcherMediaBoxTimer.Tick += DispatcherMediaBoxTimer_Tick;
            _dispatcherMediaBoxTimer.Interval = new TimeSpan(0, 0, 0, 0, 50); // Частота обновления
            _dispatcherMediaBoxTimer.IsEnabled = true;
            _dispatcherMediaBoxTimer.Start();

            _volumeSaveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _volumeSaveDebounceTimer.Tick += delegate
            {
                _volumeSaveDebounceTimer.Stop();
                try { Properties.Settings.Default.Save(); }
                catch (Exception ex) { Logger.Error(ex); }
            };

            _sliderSeekDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            // Fires once, 16 ms after the last value change during a drag, and seeks the media and
            // clock to the slider's value; there is nothing to do with no record or source.
            _sliderSeekDebounceTimer.Tick += delegate
            {
                _sliderSeekDebounceTimer.Stop();
                if (CurrentRecord == null || _mediaBox.Source == null) return;
                TimeSpan currentMediaPos = TimeSpan.FromSeconds(_positionSlider.Value);
                _mediaBox.Position = currentMediaPos;
                CurrentDateTime = CurrentRecord.GetCreated().Add(currentMediaPos);
            };
        }

        /// <summary>
        /// The tick only queues the update at Background priority, so input and rendering are
        /// served first; while one update is queued, later ticks are skipped.
        /// </summary>
        private void DispatcherMediaBoxTimer_Tick(object sender, EventArgs e)
        {
            // Защита от наложения обновлений
            if (_isTimeUpdatePending)
                return;

            _isTimeUpdatePending = true;

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    UpdateTimePanelSafe();
                }
                finally
                {
                    _isTimeUpdatePending = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// While playing, the position comes from the media, and a move of less than 10 ms since
        /// the last shown position is ignored. While paused, it comes from the slider, which the
        /// user may have moved. The clock is record start plus position: a record created at
        /// 10:00:00 at position 00:01:30.5 shows 10:01:30.5. The slider is written only while
        /// playing, inside _isUpdatingFromTimer, so the write is not taken for a seek.
        /// </summary>
        private void UpdateTimePanelSafe()
        {
            if (_mediaBox == null || CurrentRecord == null)
                return;

            // The user owns the slider during a drag, so the timer leaves both clock and slider
            // alone.
            if (_isSliderDragging)
                return;

            try
            {
                TimeSpan currentMediaPos;
                bool isPlaying = MediaUtils.GetMediaState(_mediaBox) == System.Windows.Controls.MediaState.Play;

                if (isPlaying)
                {
                    currentMediaPos = _mediaBox.Position;

                    if (Math.Abs((currentMediaPos - _lastDisplayedPosition).TotalSeconds) < 0.01)
                        return;

                    _lastDisplayedPosition = currentMediaPos;
                }
                else
                {
                    currentMediaPos = TimeSpan.FromSeconds(_positionSlider.Value);
                }

                DateTime newDateTime = CurrentRecord.GetCreated().Add(currentMediaPos);

                if (Math.Abs((newDateTime - _currentDateTime).TotalSeconds) >= 0.01)
                {
                    CurrentDateTime = newDateTime;

                    if (isPlaying)
                    {
                        _isUpdatingFromTimer = true;
                        _positionSlider.Value = currentMediaPos.TotalSeconds;
                        _isUpdatingFromTimer = false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Created disabled; the copy check and the watcher handler start and stop it.
        /// </summary>
        private void InitNewFilesConvertingTimer()
        {
            _dispatcherNewFilesConverting = new DispatcherTimer();
            _dispatcherNewFilesConverting.Tick += DispatcherNewFilesConverting_Tick;
            _dispatcherNewFilesConverting.Interval = new TimeSpan(0, 0, 0, 5); // Частота обновления
            _dispatcherNewFilesConverting.IsEnabled = false;
        }

        private void DispatcherNewFilesConverting_Tick(object sender, EventArgs e)
        {
            CheckCopyingInProgress();
        }

        /// <summary>
        /// The message text is always updated; the video and broken panels swap only when the
        /// broken panel is not already shown.
        /// </summary>
        private void ShowVideoBroken(string message)
        {
            _textBroken.Text = message;
            if (_rectImageBroken.Visibility != Visibility.Visible)
            {
                _mediaBox.Visibility = Visibility.Collapsed;
                _rectImageBroken.Visibility = Visibility.Visible;
            }
        }

        private void ShowVideoLoaded()
        {
            if (_mediaBox.Visibility != Visibility.Visible)
            {
                _mediaBox.Visibility = Visibility.Visible;
                _rectImageBroken.Visibility = Visibility.Collapsed;
            }

            // Any angle that is not an even multiple of 90 (90 and 270, but also 45, since float
            // division gives 0.5) makes the media square by copying its height into its width.
            if ((CameraRotateAngle / 90 % 2) != 0)
            {
                _mediaBox.Width = _mediaBox.Height;
            }
        }

        /// <summary>
        /// Records this camera and page number 4 as the last view, then saves at Background
        /// priority so the disk write does not hold up page load.
        /// </summary>
        private void SaveDefaults()
        {
            try
            {
                Properties.Settings.Default.CameraId = _cameraId;
                Properties.Settings.Default.Page = 4;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { Properties.Settings.Default.Save(); }
                    catch (Exception ex) { Logger.Error(ex); }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Runs on the worker thread. A blank ArchivePath or a missing folder gives an empty list;
        /// otherwise the recursive scan's records are returned as a List ordered by creation time.
        /// </summary>
        private IList<Record> LoadRecords()
        {
            IList<Record> records = new ObservableCollection<Record>();

            if (!string.IsNullOrWhiteSpace(ArchivePath))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(ArchivePath);
                if (dirInfo.Exists)
                {
                    LoadMediaFiles(dirInfo, records);
                }
            }

            // sort by time
            records = records.OrderBy(r => r.GetCreated()).ToList();

            return records;
        }

        /// <summary>
        /// Recursively adds records for files with an extension in Const.ALLOWED_VIDEO_EXTENSIONS,
        /// first this folder's files, then its subfolders. Files reported locked are skipped, so a
        /// recording still being written appears on a later reload. Label updates are posted to the
        /// dispatcher because this runs on the worker thread.
        /// </summary>
        private void LoadMediaFiles(DirectoryInfo dirInfo, IList<Record> records)
        {
            if (_isLeaving)
                return;

            if (dirInfo.Exists)
            {
                // Try/catch to ignore access denied folders
                try
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _labelLoadingPath.Content = Properties.Resources.Archive_Loading_Message + " " + dirInfo.FullName;
                    }), System.Windows.Threading.DispatcherPriority.DataBind);

                    foreach (FileInfo file in dirInfo.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly)
                        .Where(s => Const.ALLOWED_VIDEO_EXTENSIONS.Contains(s.Extension)))
                    {
                        try
                        {
                            if (_isLeaving)
                                return;

                            if (MediaUtils.IsFileLocked(file))
                                continue;

                            Record record = RecordFromFilePath(file.FullName);
                            if (record != null)
                            {
                                bool exists = false;
                                // Creation time is the record key, so of two files with the same
                                // start, the one found first, in directory enumeration order with
                                // parent files before subfolders, is kept. Every file is compared
                                // against all records collected so far.
                                foreach (Record r in records)
                                {
                                    if (r.GetCreated().Equals(record.GetCreated()))
                                    {
                                        exists = true;
                                    }
                                }
                                if (!exists)
                                {
                                    records.Add(record);
                                    // Show that we are making progress loading a possibly big list of files
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        _labelLoadingPath.Content += ".";
                                    }), System.Windows.Threading.DispatcherPriority.Render);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }


                // Try/catch to ignore access denied folders
                try
                {
                    // Now recursively call this function for all sub folders
                    foreach (DirectoryInfo subDir in dirInfo.GetDirectories().Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0
                        && (d.Attributes & FileAttributes.System) == 0
                        && !string.Equals(d.Name, "Clips", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            if (_isLeaving)
                                return;

                            // Subfolders reaching here are not reparse points, which would allow
                            // loops through junctions or links, not system folders and not named
                            // "Clips" in any letter case. A failing subfolder is skipped silently
                            // so the others are still scanned.
                            LoadMediaFiles(subDir, records);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Returns a record only when its duration is more than 2 s; construction errors are logged
        /// and give null, which the caller skips.
        /// </summary>
        private Record RecordFromFilePath(string filePath)
        {
            try
            {
                Record record = new Record(new FileInfo(filePath));
                if (record.DurationTimeSpan.TotalSeconds > 2)
                {
                    return record;
                }
            }
            catch (Exception e) // never fail
            {
                Logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// Position, volume and screenshot controls follow whether any records have ranges.
        /// </summary>
        private void EnablePlayControls(bool enable)
        {
            _positionSlider.IsEnabled = enable;
            _soundVolume.IsEnabled = enable;
            _buttonScreen.IsEnabled = enable;
        }

        #endregion // Class members and constructors

        #region Binded properties

        /// <summary>
        /// Binded from gridFiles.Items
        /// </summary>
        public IList<Record> CurrentDayRecords
        {
            // Records whose start falls on the selected day, as a new list on each read; a
            // recording that crosses midnight is listed on its start day only.
            get { return Records.Where(r => r.GetCreated().Date == SelectedDate).ToList(); }
        }

        public IList<Record> Records
        {
            get
            {
                return _records;
            }
            set
            {
                _records = value;
            }
        }

        private void SortRecords()
        {
            // Uses Record's default ordering for a List<Record>, such as the list LoadRecords
            // returns; the initial empty ObservableCollection is left as it is.
            if (_records is List<Record> list) list.Sort();
        }

        public Visibility CalendarVisibility
        {
            get
            {
                // Hidden rather than Collapsed, so the calendar keeps its layout space while the
                // side panel animates.
                if (ParentWindow.ViewMode == MainWindow.WindowMode.FullScreen)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public Thickness CameraNameMargin
        {
            get
            {
                // In full screen the camera name moves 30 units further down.
                if (ParentWindow.ViewMode == MainWindow.WindowMode.FullScreen)
                {
                    return new Thickness(3, 33, 2, 1.5);
                }
                else
                {
                    return new Thickness(3, 3, 2, 1.5);
                }
            }
        }
        private void ParentWindow_ViewModeChanged(object sender, EventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            LeftPanelShowHide();
            NotifyPropertyChanged("CameraNameMargin");
        }

        /// <summary>
        /// The calendar range runs from the first record's start day to the last record's end day,
        /// relying on Records being sorted: a last record that starts at 23:50 and lasts 20 minutes
        /// extends the range to the next day. The first time the calendar becomes visible it
        /// selects the newest record's day and only then hooks SelectedDatesChanged, so that
        /// initial selection does not run the handler.
        /// </summary>
        private void UpdateCalendar()
        {
            if (Records.Count() > 0)
            {
                DateTime firstDate = Records[0].GetCreated().Date;
                DateTime lastDate = (Records[Records.Count() - 1].GetCreated().Add(Records[Records.Count() - 1].DurationTimeSpan)).Date;
                _calendar.DisplayDateStart = firstDate;
                _calendar.DisplayDateEnd = lastDate;

                FillBlackoutDates();

                if (_calendar.Visibility != Visibility.Visible)
                {
                    SelectedDate = Records[Records.Count() - 1].GetCreated().Date;
                    _calendar.SelectedDatesChanged += _calendar_SelectedDatesChanged;
                    _calendar.Visibility = Visibility.Visible;
                }
            }
            else
            {
                _calendar.Visibility = Visibility.Hidden;
            }

            _rectProgress_calendar.Visibility = Visibility.Collapsed;
        }

        private void FillBlackoutDates()
        {
            if (!_calendar.DisplayDateStart.HasValue
                || !_calendar.DisplayDateEnd.HasValue)
            {
                return;
            }

            // Fill dates of records
            IEnumerable<DateTime> dates =
                Records.Select(r => r.GetCreated().Date)
                                .Distinct()
                                .OrderBy(d => d.Date)
                                .ToList();

            // End days are included so a day covered only by a recording that started the day
            // before stays selectable.
            IEnumerable<DateTime> dates_Finished =
               Records.Select(r => r.GetFinished().Date)
                               .Distinct()
                               .OrderBy(d => d.Date)
                               .ToList();

            // Every day on which some recording starts or ends, in ascending order.
            IEnumerable<DateTime> datesTotal = dates.Concat(dates_Finished).Distinct().OrderBy(d => d).ToList();



            // Cleared before the selected date is checked, since the Calendar rejects a blackout
            // range that covers its selected date.
            _calendar.BlackoutDates.Clear();
            // A selected day without recordings moves to the last record's start day before
            // blackout ranges are added.
            if (_calendar.SelectedDate.HasValue && !datesTotal.Contains(_calendar.SelectedDate.Value.Date) && Records.Count() > 0)
            {
                _calendar.SelectedDate = Records[Records.Count() - 1].GetCreated().Date;
            }
            // Blacks out each gap between consecutive recorded days. Trace with recordings on the
            // 1st, 2nd and 5th: prevDate starts on the 1st and the 1st matches, so prevDate
            // becomes the 2nd; the 2nd matches, so it becomes the 3rd; the 5th differs, so the 3rd
            // to the 4th is blacked out and prevDate becomes the 6th.
            if (datesTotal.Count() > 0)
            {
                DateTime prevDate = Records[0].GetCreated().Date;
                // Calendar dates can be unsorted, sort up
                foreach (DateTime date in datesTotal)
                {
                    if (_isLeaving)
                    {
                        return;
                    }
                    if (prevDate != date)
                    {
                        CalendarDateRange blackDatesRange = new CalendarDateRange(prevDate, date.AddDays(-1));
                        _calendar.BlackoutDates.Add(blackDatesRange);
                    }
                    prevDate = date.AddDays(1);
                }
            }
        }

        public IList<DateRange> Ranges
        {
            get
            {
                return _ranges;
            }
        }

        /// <summary>
        /// Selects the grid's first row when the grid has rows and none is selected; the selection
        /// handler then loads that file.
        /// </summary>
        private void SetDefaultVideo()
        {
            try
            {
                if (_gridFiles.Items.Count > 0)
                {
                    if (CurrentRecord == null)
                    {
                        _gridFiles.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Called when a file ends: the next row of the same day is selected, and the selection
        /// handler loads it. After the day's last row playback pauses instead of moving on to the
        /// next day.
        /// </summary>
        private void PlayNextVideo()
        {
            if (_gridFiles.Items.Count > 0 && _gridFiles.SelectedIndex < _gridFiles.Items.Count - 1)
            {
                _gridFiles.SelectedIndex++;
                Play();
            }
            else
            {
                Pause();
            }

            NotifyPropertyChanged("BackRangeEnabled");
            NotifyPropertyChanged("ForwardRangeEnabled");
        }

        /// <summary>
        /// Each of these button handlers disables its button for at least 500 ms, which blocks
        /// double clicks, and re-enables it in finally even after an error. With no back history
        /// the page goes to the tiles frame.
        /// </summary>
        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                if (ParentWindow.CanGoBack)
                {
                    ParentWindow.GoBack();
                }
                else
                {
                    ParentWindow.ChangeFrameAsync(Const.Frames.Tiles);
                }

                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async void Play_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.MaxValue;
                Play();
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Toggles on the current state: playing pauses, while paused or stopped plays; any other
        /// state changes nothing.
        /// </summary>
        private async void Pause_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                if (MediaUtils.GetMediaState(_mediaBox) == System.Windows.Controls.MediaState.Play)
                {
                    ParentWindow.IdleSinceDateTime = DateTime.Now;
                    Pause();
                }
                else if (MediaUtils.GetMediaState(_mediaBox) == System.Windows.Controls.MediaState.Pause || MediaUtils.GetMediaState(_mediaBox) == System.Windows.Controls.MediaState.Stop)
                {
                    ParentWindow.IdleSinceDateTime = DateTime.MaxValue;
                    Play();
                }
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private void EditCamera_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                // Opens the camera settings flyout on its "Storage" section.
                ParentWindow.SwitchCameraSettingsFlyout(_cameraId, "Storage");
            }
            catch (Exception emsg)
            {
                Logger.Error(emsg);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// After the user confirms, the camera is removed from the main window's settings, then
        /// through its properties object, the camera list is refreshed and the page moves to the
        /// tiles frame. Any other dialog result only closes the dialog.
        /// </summary>
        private async void RemoveCamera_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                e.Handled = true;
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                IpCameraViewer.Tools.CameraProperties cameraProperties = IpCameraViewer.Tools.CameraProperties.GetInstance(_cameraId, true);
                if (cameraProperties == null)
                {
                    throw new Exception(string.Format(Properties.Resources.LiveView_CameraProperties_Error, _cameraId));
                }
                ParentWindow.DialogOpened();
                MessageDialogResult result = await ParentWindow.ShowDialog(Properties.Resources.Archive_DeleteDialog_Title,
                    String.Format(Properties.Resources.Archive_DeleteDialog_Message, cameraProperties.Name));
                switch (result)
                {
                    case MessageDialogResult.Affirmative:
                        await ParentWindow.RemoveCameraFromSettingsAsync(cameraProperties.Id);
                        await cameraProperties.RemoveAsync();
                        ParentWindow.UpdateCamerasList();

                        ParentWindow.ChangeFrameAsync(Const.Frames.Tiles);
                        break;
                }
                ParentWindow.DialogClosed();
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// The new selection is scrolled into view before its file is pushed to the media element.
        /// </summary>
        private void _gridFiles_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            DataGrid dataGrid = sender as DataGrid;
            if (dataGrid != null && dataGrid.SelectedItem != null)
            {
                dataGrid.ScrollIntoView(dataGrid.SelectedItem);
            }

            PushCurrentRecordToMediaBox();
        }

        /// <summary>
        /// Acts only when the selected record's file differs from the current source. The slider
        /// range becomes the record's duration in seconds and returns to 0. SetCurrentMedia is
        /// queued rather than called, and the queued action reads CurrentRecord again when it runs,
        /// so after several quick selection changes the latest record is loaded. If video was
        /// playing, _shouldAutoPlay starts the new file once it opens.
        /// </summary>
        private void PushCurrentRecordToMediaBox()
        {
            if (CurrentRecord != null && 
                    !string.IsNullOrEmpty(CurrentRecord.FilePath) &&
                         new Uri(CurrentRecord.FilePath) != _mediaBox.Source)
            {
                bool isPlaying = MediaUtils.GetMediaState(_mediaBox) == System.Windows.Controls.MediaState.Play;

                _positionSlider.Maximum = CurrentRecord.DurationTimeSpan.TotalSeconds;
                _positionSlider.Value = 0;

                Application.Current.Dispatcher.InvokeAsync(new Action(() =>
                {
                    if (!string.IsNullOrEmpty(CurrentRecord?.FilePath))
                        SetCurrentMedia(new Uri(CurrentRecord.FilePath));
                }), System.Windows.Threading.DispatcherPriority.Normal);

                if (isPlaying)
                    _shouldAutoPlay = true;

                CurrentDateTime = CurrentRecord.GetCreated();

                NotifyPropertyChanged("BackRangeEnabled");
                NotifyPropertyChanged("ForwardRangeEnabled");
                NotifyPropertyChanged("IsMovieAvailable");
            }
        }

        /// <summary>
        /// Steps through Records, which holds every day, so it can cross to an earlier day. The
        /// calendar is moved first so the grid lists the target record, and then the grid selection
        /// changes, which loads the file.
        /// </summary>
        private async void PreviousRange_Click(object sender, RoutedEventArgs e)
        {
            if (_isNavigating) return;
            _isNavigating = true;
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;

                bool wasPlaying = MediaUtils.GetMediaState(_mediaBox) == System.Windows.Controls.MediaState.Play;

                if (BackRangeEnabled)
                {
                    // IndexOf finds the grid's record because CurrentDayRecords lists the same
                    // Record objects that Records holds.
                    int index = Records.IndexOf(CurrentRecord);
                    if (index > 0)
                    {
                        Record prevRecord = Records[index - 1];
                        DateTime prevDate = prevRecord.GetCreated().Date;
                        if (prevDate != SelectedDate)
                        {
                            SelectedDate = prevDate;
                        }
                        CurrentRecord = prevRecord;
                        CurrentDateTime = CurrentRecord.GetCreated();
                    }
                }

                // The autoplay request is kept even when no step was possible.
                if (wasPlaying)
                    _shouldAutoPlay = true;

                NotifyPropertyChanged("BackRangeEnabled");
                NotifyPropertyChanged("ForwardRangeEnabled");
                await Task.Delay(300);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                _isNavigating = false;
                NotifyPropertyChanged("BackRangeEnabled");
                NotifyPropertyChanged("ForwardRangeEnabled");
            }
        }


        /// <summary>
        /// Same as PreviousRange_Click in the other direction; the clock is set by the selection
        /// handler when the file changes.
        /// </summary>
        private async void NextRange_Click(object sender, RoutedEventArgs e)
        {
            if (_isNavigating) return;
            _isNavigating = true;
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;

                bool wasPlaying = MediaUtils.GetMediaState(_mediaBox) == System.Windows.Controls.MediaState.Play;

                if (ForwardRangeEnabled)
                {
                    int index = Records.IndexOf(CurrentRecord);
                    if (index != -1 && index < Records.Count - 1)
                    {
                        Record nextRecord = Records[index + 1];
                        DateTime nextDate = nextRecord.GetCreated().Date;
                        if (nextDate != SelectedDate)
                        {
                            SelectedDate = nextDate;
                        }
                        CurrentRecord = nextRecord;
                    }
                }

                if (wasPlaying)
                    _shouldAutoPlay = true;

                NotifyPropertyChanged("BackRangeEnabled");
                NotifyPropertyChanged("ForwardRangeEnabled");
                await Task.Delay(300);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                _isNavigating = false;
                NotifyPropertyChanged("BackRangeEnabled");
                NotifyPropertyChanged("ForwardRangeEnabled");
            }
        }

        public bool IsMovieAvailable
        {
            // A record is selected and the day's grid has rows; the Ctrl+C and Ctrl+S commands and
            // the Space key depend on it.
            get { return CurrentRecord != null && _gridFiles.Items.Count > 0; }
        }

        /// <summary>
        /// Only resets the idle time and keeps the button disabled for 500 ms.
        /// </summary>
        private async void CurrentTimeButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;

                // Give time to render button
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async void SaveScreenShot_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            e.Handled = true;
            button.IsEnabled = false;

            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;

                SaveScreenShot();

                // Give time to render button
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Captures the current frame, saves it stamped with CurrentDateTime and stores the path,
        /// which enables the "show last" menu item. It then animates a copy of the frame flying to
        /// the screenshot button and flashes the button's fill in the attention colour before it
        /// animates back to the ButtonsForeground colour.
        /// </summary>
        private async void SaveScreenShot()
        {
            try
            {
                if (_cameraProperties == null) return;


                var bmp = MediaUtils.CaptureScreen(_mediaBox);
                LastScreenPath = await MediaUtils.SaveScreenShotAsync(bmp, _cameraProperties, CurrentDateTime, false, null);

                Point buttonPoint = _buttonScreen.TransformToAncestor(ParentWindow).Transform(new Point(0, 0));
                var imgFly = new System.Windows.Controls.Image();
                imgFly.Source = bmp;
                MediaUtils.AnimateScreenShot(this, _mediaGrid, imgFly, new Rect(buttonPoint.X, buttonPoint.Y,
                    _buttonScreen.ActualWidth, _buttonScreen.ActualHeight), 0, false);

                var rectBrush = TryFindResource("ButtonsForeground") as SolidColorBrush;
                if (rectBrush != null)
                {
                    Color oldColor = (rectBrush).Color;
                    var clickBrush = TryFindResource("IconsBrush_Attention") as SolidColorBrush;
                    if (clickBrush != null)
                    {
                        // A new brush is animated, so the shared resource brush is left unchanged.
                        SolidColorBrush newBrush = new SolidColorBrush(clickBrush.Color);
                        _rectSaveScreenShot.Fill = newBrush;

                        MediaUtils.AnimateFill(_rectSaveScreenShot, oldColor, TimeSpan.FromMilliseconds(Const.BUTTON_ANIMATION_DELAY));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        /// <summary>
        /// Puts the current frame on the clipboard and dims the video to 0.2 opacity, fading back
        /// over 300 ms as feedback.
        /// </summary>
        private void CopyToClipBoard()
        {
            try
            {
                var bmp = MediaUtils.CaptureScreen(_mediaBox);

                Clipboard.SetImage(bmp);

                MediaUtils.AnimateUIElementOpacity(_mediaBox, 0.2, 1, new TimeSpan(0, 0, 0, 0, 300));
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Opens the trim window modally for the selected record's file, giving it the record's
            // start time and the archive path.
            if (CurrentRecord?.FilePath != null)
            {
                try
                {
                    VideoTrimWindow trimWindow = new VideoTrimWindow(
                        CurrentRecord.FilePath,
                        CurrentRecord.GetCreated(),
                        ArchivePath
                    );
                    trimWindow.Owner = Window.GetWindow(this);
                    trimWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Scrubbing is silent and paused; the volume is restored in DragCompleted.
        /// </summary>
        private void _positionSlider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isSliderDragging = true;
            _volumeBeforeDrag = _mediaBox.Volume;
            _mediaBox.Volume = 0;
            Pause();
        }

        /// <summary>
        /// Any pending debounced seek is cancelled and the final slider value applied at once.
        /// Playback stays paused after the drag.
        /// </summary>
        private void _positionSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _isSliderDragging = false;
            _sliderSeekDebounceTimer.Stop();
            if (CurrentRecord != null && _mediaBox.Source != null)
            {
                TimeSpan currentMediaPos = TimeSpan.FromSeconds(_positionSlider.Value);
                _mediaBox.Position = currentMediaPos;
                CurrentDateTime = CurrentRecord.GetCreated().Add(currentMediaPos);
            }
            _mediaBox.Volume = _volumeBeforeDrag;
        }

        /// <summary>
        /// Slider values come from three sources. Timer writes are ignored through
        /// _isUpdatingFromTimer. Drag steps update the clock at once but seek through the 16 ms
        /// debounce. Clicks, keys and the seek buttons seek at once, and while playing they pause
        /// first unless a seek button is active.
        /// </summary>
        private void _positionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Обновляем время только если это не обновление из Timer
            if (!_isUpdatingFromTimer && this.CurrentRecord != null && _mediaBox.Source != null)
            {
                this.CurrentDateTime = CurrentRecord.GetCreated().Add(TimeSpan.FromSeconds(e.NewValue));

                if (!_isSliderDragging)
                {
                    if (!_isSeekButtonActive && MediaUtils.GetMediaState(_mediaBox) == System.Windows.Controls.MediaState.Play)
                        Pause();
                    _mediaBox.Position = TimeSpan.FromSeconds(e.NewValue);
                }
                else
                {
                    _sliderSeekDebounceTimer.Stop();
                    _sliderSeekDebounceTimer.Start();
                }
            }
        }

        /// <summary>
        /// Ten seconds back, but not below 0: at 7 s it goes to 0. The slider write raises
        /// ValueChanged synchronously, so the flag is set for exactly that call.
        /// </summary>
        private void SeekBack_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentRecord == null || _mediaBox.Source == null) return;
            _isSeekButtonActive = true;
            double newVal = Math.Max(0, _positionSlider.Value - 10);
            _positionSlider.Value = newVal;
            _isSeekButtonActive = false;
        }

        private void SeekForward_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentRecord == null || _mediaBox.Source == null) return;
            _isSeekButtonActive = true;
            // Ten seconds forward, capped at the slider's Maximum, which is the record's duration.
            double newVal = Math.Min(_positionSlider.Maximum, _positionSlider.Value + 10);
            _positionSlider.Value = newVal;
            _isSeekButtonActive = false;
        }

        /// <summary>
        /// Handled in the preview phase, so Space toggles playback and a focused button does not
        /// also receive it.
        /// </summary>
        private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
                if (CurrentRecord == null || !IsMovieAvailable) return;
                if (MediaUtils.GetMediaState(_mediaBox) == System.Windows.Controls.MediaState.Play)
                    Pause();
                else
                    Play();
            }
        }

        private void SwitchCursor_toOpenHand(object sender, MouseEventArgs e)
        {
            // Mouse.OverrideCursor applies to the whole application until SwitchCursor_toArrow or
            // PrepareToLeavePage sets it back to null.
            Mouse.OverrideCursor = _cursorOpenHand;
        }

        private void SwitchCursor_toClosedHand(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = _cursorClosedHand;
        }

        private void SwitchCursor_toHand(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Hand;
        }

        private void SwitchCursor_toArrow(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Full screen collapses the left panel, passing the CalendarVisibility refresh to the
        /// animation; otherwise the calendar is refreshed first and the panel grows from its
        /// current width to 332.
        /// </summary>
        private void LeftPanelShowHide()
        {
            if (ParentWindow.ViewMode == MainWindow.WindowMode.FullScreen)
            {
                MediaUtils.PanelSizeChangeAnimation(_leftPanel, Border.WidthProperty, false, 332, 0, 150, () => NotifyPropertyChanged("CalendarVisibility"));
            }
            else
            {
                NotifyPropertyChanged("CalendarVisibility");
                MediaUtils.PanelSizeChangeAnimation(_leftPanel, Border.WidthProperty, true, _leftPanel.Width, 332, 150, null);
            }
        }

        /// <summary>
        /// Builds new menu items on every read: the screenshots folder, the events folder and the
        /// last screenshot. The last one starts enabled from IsLastScreenEnabled and is bound once
        /// loaded, so a later screenshot enables it.
        /// </summary>
        public MenuItem[] SplitButtonMenuItems
        {
            get
            {
                var buttonItems1 = new MenuItem
                {
                    Header = Properties.Resources.Archive_ScreenShots_ItemFolder,
                    FontSize = 12,
                    Padding = new Thickness(5, 5, 5, 0),
                    Icon = (System.Windows.Shapes.Rectangle)this.TryFindResource("_iconFolderImages"),
                    Cursor = Cursors.Hand
                };
                buttonItems1.Click += itemFolder_Click;

                var buttonItemsEvents = new MenuItem
                {
                    Header = Properties.Resources.Archive_Events_ItemFolder,
                    FontSize = 12,
                    Padding = new Thickness(5, 5, 5, 0),
                    Icon = (System.Windows.Shapes.Rectangle)this.TryFindResource("_iconFolderEvents"),
                    Cursor = Cursors.Hand
                };
                buttonItemsEvents.Click += itemEventsFolder_Click;

                var buttonItems2 = new MenuItem
                {
                    Header = Properties.Resources.Archive_ScreenShots_ItemView,
                    FontSize = 12,
                    Padding = new Thickness(5),
                    Icon = (System.Windows.Shapes.Rectangle)this.TryFindResource("_iconImage"),
                    Cursor = Cursors.Hand
                };
                buttonItems2.Click += itemShowLast_Click;
                buttonItems2.IsEnabled = IsLastScreenEnabled;
                buttonItems2.Loaded += ItemShowLast_Loaded;
                return new MenuItem[] { buttonItems1, buttonItemsEvents, buttonItems2 };
            }
        }

        private void ItemShowLast_Loaded(object sender, RoutedEventArgs e)
        {
            var item = sender as MenuItem;
            // Button.IsEnabledProperty resolves to the inherited UIElement.IsEnabledProperty, so
            // the binding works on a MenuItem.
            item.SetBinding(Button.IsEnabledProperty, "IsLastScreenEnabled");
        }


        private async void itemFolder_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            if (_cameraProperties == null)
                return;

            // The folder is opened through the shell; a missing or null folder shows a warning
            // instead.
            var screenShotsPath = await MediaUtils.GetScreenShotPath(_cameraProperties);
            if (screenShotsPath != null && screenShotsPath.Exists)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(screenShotsPath.FullName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
            else
            {
                ParentWindow.ShowWarning(string.Format(Properties.Resources.Archive_PathNotFound_Warning, screenShotsPath?.FullName ?? "null"));
            }
        }

        private async void itemEventsFolder_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            if (_cameraProperties == null)
                return;

            var eventsPath = await MediaUtils.GetEventImagesPathAsync(_cameraProperties);
            if (eventsPath != null && eventsPath.Exists)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(eventsPath.FullName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
            else
            {
                ParentWindow.ShowWarning(string.Format(Properties.Resources.Archive_PathNotFound_Warning, eventsPath?.FullName ?? "null"));
            }
        }


        private void itemShowLast_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            // Opens the last saved screenshot with its associated program; a missing file shows a
            // warning with the stored path.
            if (LastScreenPath != null && new FileInfo(LastScreenPath).Exists)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(LastScreenPath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
            else
            {
                ParentWindow.ShowWarning(string.Format(Properties.Resources.LiveView_FileNotFound_Warning, LastScreenPath));
            }
        }

        private void Pause()
        {
            Play(false);
        }

        /// <summary>
        /// Pausing is skipped when the media cannot pause. Both button visibilities are refreshed
        /// after any call, because they read the media state.
        /// </summary>
        private void Play(bool startPlay = true)
        {
            if (startPlay)
            {
                _mediaBox.Play();
            }
            else
            {
                if (_mediaBox.CanPause)
                {
                    _mediaBox.Pause();
                }
            }

            NotifyPropertyChanged("PlayButtonVisibility");
            NotifyPropertyChanged("PauseButtonVisibility");
        }

        public string LastScreenPath
        {
            get { return _lastScreenPath; }
            set
            {
                _lastScreenPath = value;
                // The menu item binds to IsLastScreenEnabled, which derives from this path, so it
                // is notified here.
                NotifyPropertyChanged("IsLastScreenEnabled");
            }
        }

        public bool IsLastScreenEnabled
        {
            get { return LastScreenPath != null; }
        }

        public Visibility PlayButtonVisibility
        {
            get
            {
                if (PauseButtonVisibility == Visibility.Visible)
                {
                    return Visibility.Collapsed;
                }
                else
                    return Visibility.Visible;
            }
        }

        public Visibility PauseButtonVisibility
        {
            get
            {
                // The pause button shows only while the media is playing, and the play button is
                // its inverse.
                if (_mediaBox != null && MediaUtils.GetMediaState(_mediaBox) == System.Windows.Controls.MediaState.Play)
                {
                    return Visibility.Visible;
                }
                else
                    return Visibility.Collapsed;
            }
        }

        public bool BackRangeEnabled
        {
            // Works over all records, not only the selected day, matching PreviousRange_Click.
            get { return Records.Count > 0 && Records.IndexOf(CurrentRecord) > 0; }
        }

        public bool ForwardRangeEnabled
        {
            get { return Records.Count > 0 && Records.IndexOf(CurrentRecord) < Records.Count - 1; }
        }

        private DateTime SelectedDate
        {
            get
            {
                // Without a calendar this returns the current date and time. With no selection the
                // getter selects today as a side effect.
                if (_calendar == null) return DateTime.Now;
                if (!_calendar.SelectedDate.HasValue) _calendar.SelectedDate = DateTime.Now;
                return _calendar.SelectedDate.Value.Date;
            }
            set
            {
                // Does nothing when the main window is gone; otherwise the calendar selection, its
                // display month and the grid's list are all updated.
                if (ParentWindow == null) return;
                ParentWindow.IdleSinceDateTime = DateTime.Now;

                _calendar.SelectedDate = value;
                DisplayDate = value;
                NotifyPropertyChanged("SelectedDate");
                NotifyPropertyChanged("CurrentDayRecords");
                NotifyPropertyChanged("IsMovieAvailable");
            }
        }

        private DateTime DisplayDate
        {
            get { return _calendar.DisplayDate; }
            set
            {
                // Runs through the dispatcher at SystemIdle priority, the lowest priority that
                // still runs.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    _calendar.DisplayDate = value;
                }), System.Windows.Threading.DispatcherPriority.SystemIdle);
            }
        }

        public string CurrentDateTime_AsString
        {
            get
            {
                string dateStr = CurrentDateTime.ToString(CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern);
                // Culture's short date, then 24-hour time with tenths of a second, such as "
                // 14:05:09.3".
                string timeStr = CurrentDateTime.ToString(" HH:mm:ss.f");
                return dateStr + timeStr;
            }
        }

        /// <summary>
        /// When the displayed time is on another day, the calendar moves to that day, unless the
        /// record on show is listed on the selected day: a record started at 23:59:30 at position
        /// 45 s shows 00:00:15 and keeps its start day, so the grid keeps it and it plays on.
        /// </summary>
        public DateTime CurrentDateTime
        {
            get { return _currentDateTime; }
            set
            {
                _currentDateTime = value;
                // The second check compares the selected record's start day with the selected day.
                if (value.Date != SelectedDate && CurrentRecord?.GetCreated().Date != SelectedDate)
                {
                    SelectedDate = value.Date;
                }
                NotifyPropertyChanged("CurrentDateTime");
                NotifyPropertyChanged("CurrentDateTime_AsString");
            }
        }

        private Record CurrentRecord
        {
            // The grid selection is the single source of truth; setting this selects the row, and
            // the selection handler loads its file.
            get
            {
                return _gridFiles.SelectedValue as Record;
            }
            set
            {
                _gridFiles.SelectedItem = value;
            }
        }

        #endregion // Binded properties

        private MainWindow ParentWindow
        {
            get
            {
                // Null once the application is gone, which several handlers check for; otherwise
                // the main window cast to MainWindow.
                if (Application.Current == null) return null;
                return (MainWindow)Application.Current.MainWindow;
            }
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void _calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            // Releases the mouse capture the Calendar keeps after a click, so the next click on
            // another control acts at once.
            Mouse.Capture(null);

            NotifyPropertyChanged("SelectedDate");
            NotifyPropertyChanged("CurrentDayRecords");
            NotifyPropertyChanged("IsMovieAvailable");
            DisplayDate = SelectedDate;
        }

        /// <summary>
        /// Every rebinding of the grid selects the first row when none is selected and refreshes
        /// CurrentRecord bindings.
        /// </summary>
        private void _gridFiles_CollectionChanged(object sender, EventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            SetDefaultVideo();
            NotifyPropertyChanged("CurrentRecord");
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if ((DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds < Const.RDP_EVENT_TIMEOUT)
            {
                Logger.DebugOut("RDP Archive.Unloaded delay: " + (DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds.ToString());
                return;
            }
            else
                PrepareToLeavePage();

        }
        private void ParentWindow_Closing(object sender, CancelEventArgs e)
        {
            // Teardown runs when the app really closes; closing to the system tray keeps the page
            // alive unless the close comes from the tray itself.
            if (ApplicationProperties.AdvancedSettings.SystemTrayOnClose != true || ParentWindow.IsClosedFromSystemTray == true)
            {
                PrepareToLeavePage();
            }
        }

        /// <summary>
        /// Sets _isLeaving first, so worker loops and queued callbacks stop, then mutes, pauses,
        /// drops the cursor override, detaches main window, watcher, calendar, grid and volume
        /// handlers, and stops the timers. Separate try blocks make sure the media is still closed
        /// and the load worker still cancelled when an earlier step throws.
        /// </summary>
        private void PrepareToLeavePage()
        {
            try
            {
                _isLeaving = true;

                _mediaBox.Volume = 0;
                Pause();

                Mouse.OverrideCursor = null;

                // unsubscribe events
                if (ParentWindow != null)
                {
                    ParentWindow.ExecutedCtrlC -= CommandBinding_Executed_Ctrl_C;
                    ParentWindow.ExecutedCtrlS -= CommandBinding_Executed_Ctrl_S;

                    ParentWindow.ViewModeChanged -= ParentWindow_ViewModeChanged;
                    ParentWindow.Closing -= ParentWindow_Closing;
                }

                if (_fileSystemWatcher != null)
                {
                    _fileSystemWatcher.EnableRaisingEvents = false;
                    _fileSystemWatcher.Changed -= FileSystemWatcher_Changed;
                    _fileSystemWatcher.Deleted -= FileSystemWatcher_Deleted;
                    _fileSystemWatcher.Dispose();
                }

                if (_dispatcherMediaBoxTimer != null)
                {
                    _dispatcherMediaBoxTimer.Stop();
                    _dispatcherMediaBoxTimer.IsEnabled = false;
                    _dispatcherMediaBoxTimer = null;
                }

                if (_dispatcherNewFilesConverting != null)
                {
                    _dispatcherNewFilesConverting.Stop();
                    _dispatcherNewFilesConverting.IsEnabled = false;
                    _dispatcherNewFilesConverting = null;
                }

                if (_sliderSeekDebounceTimer != null)
                {
                    _sliderSeekDebounceTimer.Stop();
                    _sliderSeekDebounceTimer = null;
                }

                if (_calendar != null)
                {
                    _calendar.SelectedDatesChanged -= _calendar_SelectedDatesChanged;
                }
                if (_gridFiles != null)
                {
                    _gridFiles.SelectedCellsChanged -= _gridFiles_SelectedCellsChanged;
                }
                if (_soundVolume != null)
                {
                    _soundVolume.VolumeChanged -= SoundVolume_VolumeChanged;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            try
            {
                _mediaBox.Stop();
                _mediaBox.Close();

                // Closing and clearing the source releases the open video file.
                _mediaBox.Source = null;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            try
            {
                if (backWorker_LoadRecords != null && backWorker_LoadRecords.IsBusy)
                {
                    // Cancellation is seen only before a scan starts; a scan in progress ends
                    // through the _isLeaving checks.
                    backWorker_LoadRecords.CancelAsync();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private async void LiveView_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                // Switches to the live view frame for this camera.
                ParentWindow.ChangeFrameAsync(Const.Frames.LiveView, _cameraId);

                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// The new value is truncated to an int, then applied as media volume and stored as a
        /// percentage: 37.8 on a slider with Maximum 100 gives 37, volume 0.37 and a stored 37.
        /// Each changed percentage restarts the 500 ms save timer, so a drag across the slider
        /// saves once.
        /// </summary>
        private async void SoundVolume_VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            if (e.NewValue != e.OldValue)
            {
                var newValue = (int)e.NewValue;
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _mediaBox.Volume = newValue / ((Slider)sender).Maximum;
                }), System.Windows.Threading.DispatcherPriority.Normal);

                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        int newVolume = (int)((newValue / (float)((Slider)sender).Maximum) * 100);

                        if (newVolume != Properties.Settings.Default.SoundVolume)
                        {
                            Properties.Settings.Default.SoundVolume = newVolume;

                            _volumeSaveDebounceTimer.Stop();
                            _volumeSaveDebounceTimer.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }));
            }
        }

        private async void ShowFile_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null)
                return;

            e.Handled = true;
            button.IsEnabled = false;
            try
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                // The file path comes from the clicked button's CommandParameter; Explorer opens
                // with that file selected, or a warning is shown when it does not exist.
                string filePath = ((Button)sender).CommandParameter as string;

                if (new FileInfo(filePath).Exists)
                {
                    System.Diagnostics.Process.Start("Explorer.exe", "/select,\"" + filePath + "\"");
                }
                else
                {
                    ParentWindow.ShowWarning("File \"" + filePath + "\" doesn't exist.");
                }

                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        public Visibility EditVisibility
        {
            get
            {
                // Hidden in user mode or view-only mode.
                return ((ParentWindow.StartupOptions.IsUserMode) || (ParentWindow.StartupOptions.IsViewOnly)) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public Visibility BackVisibility
        {
            get
            {
                // Hidden when a restricted mode started the app straight into live or archive
                // view.
                return (((ParentWindow.StartupOptions.IsUserMode) || (ParentWindow.StartupOptions.IsViewOnly)) && (ParentWindow.StartupOptions.IsLiveView || ParentWindow.StartupOptions.IsArchiveView)) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public float CameraRotateAngle
        {
            get
            {
                // With video conversion enabled, any source not ending in
                // Const.RTSP_CALM_DOWN_FILE_EXTENSION is shown unrotated; otherwise the camera's
                // own angle applies.
                if (ParentWindow.DynamicAdvancedSettings.IsVideoConversionEnabled && _mediaBox != null && _mediaBox.Source != null && !_mediaBox.Source.ToString().EndsWith(Const.RTSP_CALM_DOWN_FILE_EXTENSION))
                    return 0;
                else if(_cameraProperties != null)
                    return _cameraProperties.RotateAngle;
                else
                    return 0;
            }
        }

        public float CameraReflectValueX
        {
            get
            {
                // Mirroring uses the horizontal axis when the angle is an even multiple of 90 (0,
                // 180) and the vertical axis for odd multiples (90, 270), as CameraReflectValueY
                // shows.
                if (ParentWindow.DynamicAdvancedSettings.IsVideoConversionEnabled && _mediaBox != null && _mediaBox.Source != null && !_mediaBox.Source.ToString().EndsWith(Const.RTSP_CALM_DOWN_FILE_EXTENSION))
                    return 1;
                else if (_cameraProperties == null)
                    return 1;
                else
                    return (_cameraProperties.IsReflect == true && CameraRotateAngle / 90 % 2 == 0 ? -1 : 1);
            }
        }

        public float CameraReflectValueY
        {
            get
            {
                if (ParentWindow.DynamicAdvancedSettings.IsVideoConversionEnabled && _mediaBox != null && _mediaBox.Source != null && !_mediaBox.Source.ToString().EndsWith(Const.RTSP_CALM_DOWN_FILE_EXTENSION))
                    return 1;
                else if (_cameraProperties == null)
                    return 1;
                else
                    return (_cameraProperties.IsReflect == true && CameraRotateAngle / 90 % 2 > 0 ? -1 : 1);
            }
        }

        private void _mediaBox_OnMediaEnded(object sender, RoutedEventArgs e)
        {
            // Time since the media opened, or -1 when nothing has opened, is logged with position,
            // duration and speed before moving to the next record.
            double wallSinceOpen = _mediaOpenedAtUtc == DateTime.MinValue ? -1 : (DateTime.UtcNow - _mediaOpenedAtUtc).TotalSeconds;
            Logger.Info("[PLAY] MediaEnded: wallSinceOpen=" + wallSinceOpen.ToString("F2") + "s position=" + _mediaBox.Position + " naturalDuration=" + _mediaBox.NaturalDuration + " speed=" + _mediaBox.SpeedRatio);
            if (ParentWindow != null)
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                PlayNextVideo();
            }
        }

        /// <summary>
        /// Shows the broken-video panel, then retries the same file up to MEDIA_OPEN_MAX_RETRIES
        /// times, each after MEDIA_OPEN_RETRY_DELAY_MS. The autoplay request is cleared at once and
        /// restored only for a retry. If the user moved to another source during the delay, that
        /// retry is abandoned. After the last failed retry the broken panel stays until another
        /// file opens.
        /// </summary>
        private async void _mediaBox_OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try
            {
                Uri failedUri = _mediaBox.Source;
                string src = failedUri != null ? Path.GetFileName(failedUri.LocalPath) : "null";
                Logger.Info("[PLAY] MediaFailed: src=" + src + " error=" + (e.ErrorException != null ? e.ErrorException.Message : "null"));
                bool resumeAfterRetry = _shouldAutoPlay;
                _shouldAutoPlay = false;
                if (ParentWindow != null)
                {
                    ParentWindow.IdleSinceDateTime = DateTime.Now;
                }
                ShowVideoBroken(string.Format(Properties.Resources.Archive_PlaybackFailed_Warning, src));
                if (failedUri != null && _mediaOpenRetryCount < MEDIA_OPEN_MAX_RETRIES)
                {
                    _mediaOpenRetryCount++;
                    Logger.Info("[PLAY] MediaRetry " + _mediaOpenRetryCount + "/" + MEDIA_OPEN_MAX_RETRIES + ": src=" + src);
                    await Task.Delay(MEDIA_OPEN_RETRY_DELAY_MS);
                    if (!failedUri.Equals(_mediaBox.Source))
                        return;
                    _shouldAutoPlay = resumeAfterRetry;
                    // Source is cleared first so the assignment of the same Uri is a real change
                    // and the file is opened again; Play then Pause shows its first frame as in
                    // SetCurrentMedia.
                    _mediaBox.Source = null;
                    _mediaBox.Source = failedUri;
                    _mediaBox.Position = new TimeSpan(0);
                    _mediaBox.Play();
                    _mediaBox.Pause();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// A successful open resets the retry budget, hides the broken panel through
        /// ShowVideoLoaded and starts playback when a record change asked for it.
        /// </summary>
        private void _mediaBox_OnMediaOpened(object sender, RoutedEventArgs e)
        {
            _mediaOpenedAtUtc = DateTime.UtcNow;
            _mediaOpenRetryCount = 0;
            Logger.Info("[PLAY] MediaOpened: naturalDuration=" + _mediaBox.NaturalDuration
                + " position=" + _mediaBox.Position
                + " speed=" + _mediaBox.SpeedRatio
                + " record=" + (CurrentRecord != null ? CurrentRecord.DurationTimeSpan.ToString() : "null")
                + " src=" + (_mediaBox.Source != null ? Path.GetFileName(_mediaBox.Source.LocalPath) : "null"));
            if (ParentWindow != null)
            {
                ParentWindow.IdleSinceDateTime = DateTime.Now;
                ShowVideoLoaded();
            }
            if (_shouldAutoPlay)
            {
                _shouldAutoPlay = false;
                Play();
            }
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The Ctrl+C and Ctrl+S commands are available only while a record is selected in a
            // non-empty grid.
            e.CanExecute = IsMovieAvailable;
        }

        private void CommandBinding_Executed_Ctrl_S(object sender, EventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            if (!IsMovieAvailable)
                return;

            ((ExecutedRoutedEventArgs)e).Handled = true;
            SaveScreenShot();
        }

        private void CommandBinding_Executed_Ctrl_C(object sender, EventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;
            if (!IsMovieAvailable)
                return;

            ((ExecutedRoutedEventArgs)e).Handled = true;
            CopyToClipBoard();
        }

        public bool IsMagnifierEnabled
        {
            get
            {
                return ParentWindow.DynamicAdvancedSettings.IsMagnifierArchiveEnabled;
            }
        }

        private void _mediaBox_MouseEnter(object sender, MouseEventArgs e)
        {
            ParentWindow.IdleSinceDateTime = DateTime.Now;

            // The magnifier setting is read on every mouse enter, so a change takes effect on the
            // next enter.
            if (IsMagnifierEnabled)
                _magnifier.Visibility = Visibility.Visible;
            else
                _magnifier.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Uses the camera's own archive path, or else the default recording path from
        /// MediaUtils.GetVideoRecordingPathAsync, run on the thread pool and waited for, so it does
        /// not resume on a UI thread that is blocked waiting for it. It is read on both the UI and
        /// worker threads, and any error is logged and gives null, which callers treat as no path.
        /// </summary>
        private string ArchivePath
        {
            get
            {
                try
                {
                    if (_cameraProperties == null)
                        return null;
                    return !string.IsNullOrEmpty(_cameraProperties.ArchivePath) ? _cameraProperties.ArchivePath : Task.Run(() => MediaUtils.GetVideoRecordingPathAsync(_cameraProperties, null)).GetAwaiter().GetResult().FullName;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return null;
            }
        }
    }
}
