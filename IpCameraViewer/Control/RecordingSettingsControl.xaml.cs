/*
 * Edits one camera's recording settings: quality, motion sensitivity and timings, recording mode,
 * motion alerts, a weekly schedule, and motion areas drawn over a thumbnail. Setting CameraId
 * fetches the shared CameraProperties object and fills the controls through LoadData. It then
 * loads the thumbnail and scales the stored polygons onto it. Most property setters and event
 * handlers write straight into that shared object and set _isDataChanged, but only once
 * _isDataLoaded is true, so filling the controls does not count as an edit. Save checks the
 * license rules, copies the recording mode and schedule from the controls, and persists; Cancel
 * refills the controls and raises the change events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using MediaStreamProcessor;
using Monitoring;
using SD = System.Drawing;
using IpCameraViewer.Properties;
using System.Windows.Documents;

namespace IpCameraViewer.Control
{
    /// <summary>
    ///     Interaction logic for RecordingSettingsControl.xaml
    /// </summary>
    public partial class RecordingSettingsControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Start and end of a full-day range. TimeSpan(24, 0, 0) is 24:00, so new and default
        /// ranges cover 00:00 to 24:00.
        /// </summary>
        private static TimeSpan TimeFromZero = new TimeSpan(0, 0, 0);
        private static TimeSpan TimeToZero = new TimeSpan(24, 0, 0);

        /// <summary>
        /// Settings object of the current camera, shared with the rest of the application through
        /// CameraProperties.GetInstance. It is null until CameraId finds one, and most getters here
        /// fall back to defaults while it is null.
        /// </summary>
        private CameraProperties _cameraProperties;
        private long _cameraId;
        /// <summary>
        /// Set by edits made after loading and read by Save. LoadData clears it, and so does a
        /// successful Save.
        /// </summary>
        private bool _isDataChanged = false;
        /// <summary>
        /// Stays false while LoadData assigns control values, so the ValueChanged and Checked
        /// handlers those assignments fire do not mark the data changed. It also stays false if
        /// LoadData throws.
        /// </summary>
        private bool _isDataLoaded = false;
        /// <summary>
        /// Day panels are named with this prefix plus the DayOfWeek number, so Sunday (0) gives
        /// "_panel_Day_0". The range and check handlers find a day's panel again by this name.
        /// </summary>
        private static string DayPanelPrefix = "_panel_Day_";

        public RecordingSettingsControl()
        {
            this.InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler RecordModeChanged;
        public event EventHandler MotionDetectionSensitivityChanged;
        public event EventHandler ScheduleChanged;
        public event EventHandler MotionAreaChanged;

        public long CameraId
        {
            get
            {
                return _cameraId;
            }

            set
            {
                _cameraId = value;

                // Zero is rejected with an exception, but only after it has been stored in
                // _cameraId.
                if (_cameraId == 0)
                {
                    throw new Exception(Properties.Resources.Archive_CameraId_Error);
                }

                // If no settings object is found, the error is shown and _cameraProperties stays
                // null, so the getters return their fallbacks and the controls keep their old
                // contents.
                _cameraProperties = CameraProperties.GetInstance(_cameraId, true);

                if (_cameraProperties == null)
                {
                    ParentWindow.ShowError(Properties.Resources.Archive_CameraProperties_Error);
                    return;
                }

                // The order matters. Controls are filled first, then the thumbnail is loaded,
                // because the polygon scale from GetOriginalSizeMultiplier depends on the
                // thumbnail's size. The notifications then refresh bindings that read through the
                // new _cameraProperties.
                LoadData();
                CheckControlsAccessibility();
                LoadThumbImage();
                LoadMotionDetectedAreas();
                // Stored polygon points are in the coordinates of the canvas they were drawn on.
                // Dividing by the multiplier maps them onto the smaller thumbnail.
                UpdateAreas((float)(1 / GetOriginalSizeMultiplier()));
                NotifyPropertyChanged("RecordingMotionSensitivity");
                NotifyPropertyChanged("RecordingMotionDuration");
                NotifyPropertyChanged("IsRecordingScheduleSet");
                NotifyPropertyChanged("CameraRotateAngle");
                NotifyPropertyChanged("CameraReflectValueX");
                NotifyPropertyChanged("CameraReflectValueY");
                NotifyPropertyChanged("IsRemoteAccessAllowed");
                NotifyPropertyChanged("IsSaveImageOnMotion");
            }
        }

        public bool IsRemoteAccessAllowed
        {
            get
            {
                // Read from the main window rather than from the camera's settings.
                return ParentWindow.IsRemoteAccessAllowed;
            }
        }

        private void RecordingSettingsControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Repeated on load because the layout size of the thumbnail is only known after
            // measuring. The polygons are rebuilt from the stored points before every rescale, so
            // repeated calls do not compound the scaling.
            LoadMotionDetectedAreas();
            UpdateAreas((float)(1 / GetOriginalSizeMultiplier()));
        }

        private void _imageThumb_Loaded(object sender, RoutedEventArgs e)
        {
            // The same refresh once the thumbnail image has loaded and has a size.
            LoadMotionDetectedAreas();
            UpdateAreas((float)(1 / GetOriginalSizeMultiplier()));
        }


        /// <summary>
        /// Rebuilds the schedule grid with one StackPanel per day. Each panel holds one
        /// ScheduleWeekDay per stored range. The first row is the parent, with the day checkbox and
        /// add button; later rows carry a remove button. Errors are only logged and can leave a
        /// partly built grid.
        /// </summary>
        private void LoadSchedule()
        {
            if (_cameraProperties == null || _panelSchedule == null)
            {
                return;
            }

            try
            {
                // Clearing first makes repeated calls replace the rows rather than append to them.
                _panelSchedule.Children.Clear();
                var scheduleList = _cameraProperties.RecordingSchedule;

                foreach (DayOfWeek dayOfWeek in Enum.GetValues(typeof(DayOfWeek)))
                {
                    var dayPanel = new StackPanel();
                    dayPanel.Name = DayPanelPrefix + ((int)dayOfWeek).ToString();
                    dayPanel.SetValue(NameProperty, dayPanel.Name);
                    _panelSchedule.Children.Add(dayPanel);
                    // A day starts checked when there is no list, when the list is empty and no
                    // schedule is set, or when the list has a range on that day. For example,
                    // after the schedule is removed the list is empty and unset, so every day
                    // shows checked.
                    bool DefaultState = (scheduleList == null || (scheduleList.Count() == 0 && !_cameraProperties.IsRecordingScheduleSet)) ||
                        (scheduleList != null && MediaUtils.ContainsDayOfWeek(scheduleList, dayOfWeek));

                    bool is_day_added = false;

                    if (scheduleList != null)
                    {
                        var ranges = MediaUtils.GetRangesByDayOfWeek(scheduleList, dayOfWeek);
                        if (ranges != null && ranges.Count > 0)
                        {
                            // Only the range at index 0 becomes the parent row of its day. The
                            // post-increment then makes every later range a child row.
                            int index = 0;
                            foreach (TimeRangeInWeekDay range in ranges)
                            {
                                var scheduleWeekDay = new ScheduleWeekDay((index++ == 0), dayOfWeek,
                                    range.TimeFrom, range.TimeTo, DefaultState);

                                // Every row reports time edits, whether it is a parent or a child.
                                scheduleWeekDay.TimeRangeChanged += ScheduleWeekDay_TimeRangeChanged;

                                dayPanel.Children.Add(scheduleWeekDay);
                                is_day_added = true;

                                if (scheduleWeekDay.IsParentRecord)
                                {
                                    scheduleWeekDay.WeekDayChecked += ScheduleWeekDay_WeekDayChecked;
                                    scheduleWeekDay.AddRangeClicked += DayControl_AddRangeClicked;

                                }
                                else
                                {
                                    scheduleWeekDay.RemoveRangeClicked += DayControl_RemoveRangeClicked;
                                }
                            }
                        }
                    }

                    // A day without stored ranges still gets a parent row spanning 00:00 to 24:00,
                    // so it can be checked and extended.
                    if (!is_day_added)
                    {
                        var scheduleWeekDay = new ScheduleWeekDay(true,
                                dayOfWeek, TimeFromZero, TimeToZero, DefaultState);
                        scheduleWeekDay.WeekDayChecked += ScheduleWeekDay_WeekDayChecked;
                        scheduleWeekDay.TimeRangeChanged += ScheduleWeekDay_TimeRangeChanged;
                        scheduleWeekDay.AddRangeClicked += DayControl_AddRangeClicked;
                        dayPanel.Children.Add(scheduleWeekDay);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void DayControl_AddRangeClicked(object sender, EventArgs e)
        {
            // Adds a full-day range for the clicked day both to the stored schedule list and as a
            // new row in that day's panel, then flags the schedule as changed. The sender is
            // expected to be a ScheduleWeekDay; any failure is only logged.
            try
            {
                ScheduleWeekDay scheduleWeekDay = sender as ScheduleWeekDay;
                var range = new TimeRangeInWeekDay(scheduleWeekDay.DayOfWeek, TimeFromZero, TimeToZero);
                // The range enters RecordingSchedule at once. Save later rebuilds the whole list
                // from the rows when a schedule is set.
                _cameraProperties.RecordingSchedule.Add(range);
                var newRangeControl = new ScheduleWeekDay(false, range, true);
                newRangeControl.WeekDayChecked += ScheduleWeekDay_WeekDayChecked;
                newRangeControl.TimeRangeChanged += ScheduleWeekDay_TimeRangeChanged;
                newRangeControl.RemoveRangeClicked += DayControl_RemoveRangeClicked;
                // Finds the day's panel by the name LoadSchedule gave it.
                var panel = LogicalTreeHelper.FindLogicalNode(_panelSchedule, DayPanelPrefix + ((int)scheduleWeekDay.DayOfWeek).ToString()) as StackPanel;
                panel.Children.Add(newRangeControl);
                ScheduleValuesChanged();
            }
            catch (Exception e1)
            {
                Logger.Error(e1);
            }
        }

        private void DayControl_RemoveRangeClicked(object sender, EventArgs e)
        {
            // Removes the first stored range whose day, start and end match the row, then removes
            // the row itself. If no stored range matches, only the row goes.
            try
            {
                ScheduleWeekDay scheduleWeekDay = sender as ScheduleWeekDay;
                var scheduleList = _cameraProperties.RecordingSchedule;
                if (scheduleWeekDay == null || scheduleList == null || scheduleList.Count == 0)
                {
                    return;
                }

                foreach (TimeRangeInWeekDay sn in scheduleList)
                {
                    if (sn.DayOfWeek == scheduleWeekDay.DayOfWeek &&
                        sn.TimeFrom == scheduleWeekDay.TimeFrom &&
                        sn.TimeTo == scheduleWeekDay.TimeTo)
                    {
                        scheduleList.Remove(sn);
                        // The break is required because the list has just been modified, and
                        // continuing the foreach would throw.
                        break;
                    }
                }

                // The row is removed from its day's panel, found by the same name built in
                // LoadSchedule.
                var panel = LogicalTreeHelper.FindLogicalNode(_panelSchedule, DayPanelPrefix + ((int)scheduleWeekDay.DayOfWeek).ToString()) as StackPanel;
                panel.Children.Remove(sender as UIElement);
                ScheduleValuesChanged();
            }
            catch (Exception e1)
            {
                Logger.Error(e1);
            }
        }

        private void CheckControlsAccessibility()
        {
            // With video conversion on, the quality panel is fully enabled and opaque. Otherwise
            // only the slider is disabled, and the panel is dimmed to 30% and shows an explanation
            // as its tooltip.
            if (ParentWindow.DynamicAdvancedSettings.IsVideoConversionEnabled)
            {
                _panelRecordingQuality.IsEnabled = true;
                _sliderQuality.IsEnabled = true;
                _panelRecordingQuality.Opacity = 1;
                _panelRecordingQuality.ToolTip = null;
            }
            else
            {
                _panelRecordingQuality.IsEnabled = true;// must be TRUE because Tooltip is not visible on disabled control.!!!
                _sliderQuality.IsEnabled = false;
                _panelRecordingQuality.Opacity = 0.3;
                _panelRecordingQuality.ToolTip = Properties.Resources.RecordingSettingsControl_ConversionDisabledMessage;
            }
        }

        /// <summary>
        /// Copies every stored value into the controls and rebuilds the schedule. _isDataLoaded is
        /// false throughout, so the handlers these assignments trigger do not flag a change.
        /// </summary>
        private void LoadData()
        {
            if (_cameraProperties == null)
                return;

            _isDataLoaded = false;

            try
            {
                _name.Text = _cameraProperties.Name;
                // Bit rates at or below the low limit put the slider at 0. Otherwise the position
                // is linear in bit rate, Maximum / HIGH × rate, so a rate of HIGH / 2 lands
                // halfway. When the value changes, this runs RecordQualitySlider_OnValueChanged,
                // which writes a recomputed bit rate and frame rate back.
                if (_cameraProperties.RecordingBitRate <= Constants.RECORDING_BITRATE_LOW)
                {
                    _sliderQuality.Value = 0;
                }
                else
                {
                    _sliderQuality.Value = _sliderQuality.Maximum / (float)Constants.RECORDING_BITRATE_HIGH * _cameraProperties.RecordingBitRate;
                }
                // Moves the inverted sensitivity slider; its handler returns early during loading.
                UpdateMotionDetectionSlider();
                _motionRecordDuration.Value = _cameraProperties.RecordingMotionDuration;
                _motionRecordBeforeDuration.Value = _cameraProperties.RecordingBeforeMotionDuration;
                _motionLastingThreshold.Value = _cameraProperties.MotionLastingThreshold;

                // Any stored mode other than continuous or motion selects the manual radio.
                switch (_cameraProperties.RecordingMode)
                {
                    case Const.RecordingMode.CONTINUE:
                        _radioRecordOnStart.IsChecked = true;
                        break;
                    case Const.RecordingMode.MOTION_DETECTION:
                        _radioRecordOnMotion.IsChecked = true;
                        break;
                    default:
                        _radioManually.IsChecked = true;
                        break;
                }

                LoadSchedule();

                _toggleSwitchSound.IsChecked = _cameraProperties.IsBeepOnMotion;
                _toggleSwitchBlinking.IsChecked = _cameraProperties.IsBlinkingOnMotion;
                _toggleSwitchRemoteNotification.IsChecked = _cameraProperties.IsNotifyRemotlyOnMotion;
                _toggleSwitchSaveImageOnMotion.IsChecked = _cameraProperties.IsSaveImageOnMotion;

                // Refreshes the license warnings for the loaded mode and schedule.
                CheckDataValid();

                // Reset last, after every assignment, so nothing triggered by loading counts as a
                // user edit.
                _isDataChanged = false;
                _isDataLoaded = true;
            }
            catch (Exception e)
            {
                ParentWindow.ShowError(e.Message, true);
                Logger.Error(e);
            }
        }


        private void LoadThumbImage()
        {
            // Shows the camera's thumbnail file if it exists and hides the image otherwise.
            // IsThumbAvailable follows the result, and errors are logged.
            try
            {
                FileInfo fileInfo = new FileInfo(string.Format(Const.ThumbNailFileMask, _cameraId));

                if (fileInfo.Exists)
                {
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards. IgnoreImageCache makes a replaced thumbnail load fresh rather
                    // than come from WPF's image cache.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.UriSource = new Uri(fileInfo.FullName);
                    bitmap.EndInit();
                    _imageThumb.Source = bitmap;
                    _imageThumb.Visibility = Visibility.Visible;
                    this.IsThumbAvailable = true;
                }
                else
                {
                    _imageThumb.Visibility = Visibility.Hidden;
                    this.IsThumbAvailable = false;
                }

                // IsThumbAvailable is a plain auto property, so bindings are told of the change
                // here.
                NotifyPropertyChanged("IsThumbAvailable");


            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void LoadMotionDetectedAreas()
        {
            // Replaces the canvas children with new polygons at the stored, unscaled coordinates,
            // and UpdateAreas scales them afterwards. It returns quietly until the canvas, a
            // camera and a list all exist.
            try
            {
                if (_canvasMotionAreas == null || _cameraProperties == null || MotionAreasList == null)
                    return;
                _canvasMotionAreas.Children.Clear();
                foreach (Polygon polygon in MotionAreasList)
                {
                    AddPolygon(polygon.Points);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void UpdateAreas(double multiplier)
        {
            // Scales every polygon on the canvas by the same factor and leaves other children
            // alone.
            foreach (UIElement element in _canvasMotionAreas.Children)
            {
                if (element is Polygon)
                {
                    ResizePolygon((Polygon)element, multiplier);
                }
            }
        }

        /// <summary>
        /// Builds a new point collection rather than editing the points in place. The stroke is
        /// scaled to 5 × factor, so a factor of 1/3 gives a thickness of about 1.67.
        /// </summary>
        private void ResizePolygon(Polygon polygon, double multiplier)
        {
            PointCollection points = new PointCollection();

            foreach (Point point in polygon.Points)
            {
                points.Add(new Point(point.X * multiplier, point.Y * multiplier));
            }

            polygon.StrokeThickness = 5 * multiplier;
            polygon.Stroke = Brushes.Red;
            polygon.Points.Clear();
            polygon.Points = points;
        }

        /// <summary>
        /// Copies each point into a new polygon, so resizing the canvas polygons leaves the points
        /// in MotionAreasList unchanged.
        /// </summary>
        private Polygon AddPolygon(PointCollection points)
        {
            Polygon polygon = new Polygon();

            foreach (Point p in points)
            {
                Point point = new Point(p.X, p.Y);
                polygon.Points.Add(point);
            }

            polygon.FillRule = FillRule.Nonzero;
            polygon.Fill = new SolidColorBrush(Color.FromArgb(180, 231, 80, 90));
            polygon.Stroke = Brushes.Red;
            // This thickness is replaced by ResizePolygon when UpdateAreas runs.
            polygon.StrokeThickness = 1;
            polygon.Opacity = 0.7;
            _canvasMotionAreas.Children.Add(polygon);
            // Z index 3 draws the areas above canvas children with a lower index.
            Panel.SetZIndex(polygon, 3);
            return polygon;
        }

        /// <summary>
        /// Returns the ratio of the canvas size the areas were drawn on to the thumbnail's
        /// displayed size. It takes the larger of the height and width ratios, rounded to 4
        /// decimals. For example, an 800×600 canvas over a 400×200 thumbnail gives 3 and 2, so 3,
        /// and callers pass 1/3 to UpdateAreas. Without a stored canvas size it uses the image
        /// source height over the displayed height, and with no thumbnail it returns 1.
        /// </summary>
        private double GetOriginalSizeMultiplier()
        {
            if (_cameraProperties != null && _cameraProperties.MotionCanvasSize.Width > 0 && _cameraProperties.MotionCanvasSize.Height > 0 && _imageThumb != null)
            {
                // Before layout ActualHeight and ActualWidth are 0, so the declared Height and
                // Width are used instead.
                double multiplerHeight = _cameraProperties.MotionCanvasSize.Height / (_imageThumb.ActualHeight == 0 ? _imageThumb.Height : _imageThumb.ActualHeight);
                double multiplerWidth = _cameraProperties.MotionCanvasSize.Width / (_imageThumb.ActualWidth == 0 ? _imageThumb.Width : _imageThumb.ActualWidth);
                double multipler = multiplerHeight > multiplerWidth ? multiplerHeight : multiplerWidth;
                return Math.Round(multipler, 4);
            }
            else if (_imageThumb != null && _imageThumb.Source != null)
                return _imageThumb.Source.Height / _imageThumb.ActualHeight;
            else
                return 1;
        }

        /// <summary>
        /// Returns false when no camera is loaded, nothing changed, the licence check fails or saving
        /// throws. The recording mode is copied from the radios only here. Without a schedule, the
        /// stored list is emptied.
        /// </summary>
        public bool Save()
        {
            if (_cameraProperties == null)
                return false;
            else if (!IsDataChanged)
                return false;

            try
            {
                // Validation runs before the mode and schedule are copied from the controls, so a
                // denied choice is never written.
                if (!CheckDataValid())
                {
                    return false;
                }
                _cameraProperties.RecordingMode = this.RecordingMode;

                if (IsRecordingScheduleSet)
                {
                    ScheduleToProperties();
                }
                else
                {
                    // Without a schedule, the stored ranges are emptied rather than rebuilt from
                    // the rows.
                    _cameraProperties.RecordingSchedule.Clear();
                }

                // The flag is cleared only after persisting succeeds, so after a failure
                // IsDataChanged stays true and Save can be tried again.
                _cameraProperties.Save();
                _isDataChanged = false;
            }
            catch (Exception e)
            {
                ParentWindow.ShowError(e);
                Logger.Error(e);
                return false;
            }

            return true;
        }

        private void ScheduleToProperties()
        {
            // Collects the checked rows of every day panel into a new list, merges overlaps and
            // replaces RecordingSchedule with it. Unchecked rows are dropped, so a day unchecked
            // in the grid has no stored range.
            List<TimeRangeInWeekDay> schedule = new List<TimeRangeInWeekDay>();

            foreach (object element in _panelSchedule.Children)
            {
                if (element is StackPanel)
                {
                    foreach (object innerElement in ((StackPanel)element).Children)
                    {
                        if (innerElement is ScheduleWeekDay)
                        {
                            ScheduleWeekDay day = (ScheduleWeekDay)innerElement;

                            if (day.IsChecked.GetValueOrDefault())
                            {
                                schedule.Add(new TimeRangeInWeekDay(day.DayOfWeek, day.TimeFrom, day.TimeTo));
                            }
                        }
                    }
                }
            }

            schedule = CheckIntersections(schedule);
            _cameraProperties.RecordingSchedule = schedule;
        }

        /// <summary>
        /// Merges overlapping same-day ranges in place, then removes exact duplicates. For example,
        /// Monday 08:00–12:00 and 10:00–14:00: the first range's end lies inside the second, so it
        /// becomes 08:00–14:00. The second range's start then lies inside the widened first, so it
        /// also becomes 08:00–14:00. RemoveDublicateRanges then keeps one of them.
        /// </summary>
        private List<TimeRangeInWeekDay> CheckIntersections(List<TimeRangeInWeekDay> scheduleList)
        {
            foreach (var range in scheduleList)
            {
                IncrementRange(scheduleList, range);
            }

            RemoveDublicateRanges(scheduleList);
            return scheduleList;
        }

        /// <summary>
        /// Widens the given range to cover any other same-day range that holds its start or end,
        /// and flags that other range. Only property values change, never the list, so the
        /// enclosing foreach loops stay valid.
        /// </summary>
        private void IncrementRange(List<TimeRangeInWeekDay> scheduleList, TimeRangeInWeekDay range)
        {
            foreach (var incrementRange in scheduleList)
            {
                // Skips comparing the range with itself.
                if (incrementRange == range) continue;

                // The start lies after another range's start and no later than its end, so the
                // earlier start is taken. For example, 10:00 inside 08:00–12:00 becomes 08:00.
                if (incrementRange.DayOfWeek == range.DayOfWeek && range.TimeFrom > incrementRange.TimeFrom
                    && range.TimeFrom <= incrementRange.TimeTo)
                {
                    range.TimeFrom = incrementRange.TimeFrom;
                    incrementRange.IsNeedToBeRemoved = true;
                }

                // The end lies inside another range and before its end, so the later end is taken.
                if (incrementRange.DayOfWeek == range.DayOfWeek && range.TimeTo >= incrementRange.TimeFrom
                    && range.TimeTo < incrementRange.TimeTo)
                {
                    range.TimeTo = incrementRange.TimeTo;
                    incrementRange.IsNeedToBeRemoved = true;
                }
            }
        }


        /// <summary>
        /// Removes ranges whose day, start and end equal another range's until no duplicate
        /// remains, leaving one copy of each.
        /// </summary>
        private void RemoveDublicateRanges(List<TimeRangeInWeekDay> scheduleList)
        {
            bool removed = true;

            while (removed)
            {
                removed = false;

                foreach (var range in scheduleList)
                {
                    foreach (var incrementRange in scheduleList)
                    {
                        if (incrementRange == range) continue;

                        if (incrementRange.DayOfWeek == range.DayOfWeek && incrementRange.TimeFrom == range.TimeFrom
                            && incrementRange.TimeTo == range.TimeTo)
                        {
                            // After a Remove the enumerators are invalid, so both loops break and
                            // the while loop restarts the scan. A pass with no removal ends it.
                            // Three equal ranges therefore take two passes to reach one.
                            scheduleList.Remove(range);
                            removed = true;
                            break;
                        }
                    }

                    if (removed) break;
                }
            }
        }

        public void Cancel()
        {
            // Refills the controls from _cameraProperties, which also clears the change flag. It
            // then raises the area and sensitivity events so that listeners redraw.
            LoadData();

            if (MotionAreaChanged != null)
            {
                MotionAreaChanged(this, EventArgs.Empty);
            }

            if (MotionDetectionSensitivityChanged != null)
            {
                MotionDetectionSensitivityChanged(this, EventArgs.Empty);
            }
        }

        public MainWindow ParentWindow
        {
            get
            {
                // Assumes the application's main window is a MainWindow; otherwise the cast
                // throws.
                return (MainWindow)Application.Current.MainWindow;
            }
        }

        private void MotionDetectionSensitivitySlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignored until data is loaded, so the assignment in UpdateMotionDetectionSlider
            // during LoadData does not change the stored value.
            if (_isDataLoaded)
            {
                _isDataChanged = true;
            }
            else
            {
                return;
            }
            // The slider is inverted, so sensitivity = 1 − value / Maximum. A value of 70 out of
            // 100 gives 0.3.
            this.RecordingMotionSensitivity = (1f - (float)(e.NewValue / ((Slider)sender).Maximum));

        }

        private void RecordQualitySlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Maps the slider linearly to a bit rate, HIGH × value / Maximum, and raises it to at
            // least LOW. This handler has no loading check, but the setters leave the change flag
            // alone while loading.
            this.RecordingBitRate = (int)(Constants.RECORDING_BITRATE_HIGH * e.NewValue
                / ((Slider)sender).Maximum);
            this.RecordingBitRate = this.RecordingBitRate < Constants.RECORDING_BITRATE_LOW ? Constants.RECORDING_BITRATE_LOW : this.RecordingBitRate;

            // The frame rate x is the positive root of 0.0762x² + 1.0313x − 1.108 = value. Value 0
            // gives x ≈ 1.0, and value 10 gives x ≈ 7.07, which is truncated to 7.
            double a = 0.0762;
            double b = 1.0313;
            double c = -1.108;
            double y = e.NewValue;

            double discriminant = Math.Pow(b, 2) - 4 * a * (c - y);

            double value = (-b + Math.Sqrt(discriminant)) / (2 * a);
            this.RecordingFrameRate = (int)value;
            // Frame rates below the minimum are raised to it, so slider values near 0 still give
            // that minimum.
            this.RecordingFrameRate = this.RecordingFrameRate <
                Constants.RECORDING_FRAMERATE_LOW ? Constants.RECORDING_FRAMERATE_LOW : this.RecordingFrameRate;
        }

        private void _motionRecordDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            // Ignored during loading and when the value did not actually change.
            if (_isDataLoaded && !(e.NewValue == e.OldValue))
            {
                _isDataChanged = true;
                RecordingMotionDuration = (int)e.NewValue;
            }
        }

        private void _motionRecordBeforeDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            // Same guard as the duration handler: only edits after loading that change the value
            // count.
            if (_isDataLoaded && !(e.NewValue == e.OldValue))
            {
                _isDataChanged = true;
                RecordingBeforeMotionDuration = (int)e.NewValue;
            }
        }

        private void _motionLastingThreshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            // Same guard as the duration handlers.
            if (_isDataLoaded && !(e.NewValue == e.OldValue))
            {
                _isDataChanged = true;
                MotionLastingThreshold = (int)e.NewValue;
            }
        }

        private void _toggleSwitchSound_Click(object sender, RoutedEventArgs e)
        {
            // The change flag needs a loaded camera, but the property is assigned in either case;
            // its setter does nothing without a camera.
            if (_cameraProperties != null && _isDataLoaded)
            {
                _isDataChanged = true;
            }

            this.IsBeepOnMotion = _toggleSwitchSound.IsChecked.GetValueOrDefault();
        }

        private void _toggleSwitchBlinking_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the sound switch: the flag after loading, and the property always.
            if (_cameraProperties != null && _isDataLoaded)
            {
                _isDataChanged = true;
            }

            this.IsBlinkingOnMotion = _toggleSwitchBlinking.IsChecked.GetValueOrDefault();
        }

        private void _toggleSwitchRemoteNotification_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the sound switch.
            if (_cameraProperties != null && _isDataLoaded)
            {
                _isDataChanged = true;
            }

            this.IsNotifyRemotlyOnMotion = _toggleSwitchRemoteNotification.IsChecked.GetValueOrDefault();
        }

        private void _toggleSwitchSaveImageOnMotion_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the sound switch.
            if (_cameraProperties != null && _isDataLoaded)
            {
                _isDataChanged = true;
            }

            this.IsSaveImageOnMotion = _toggleSwitchSaveImageOnMotion.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Without a camera the getter returns the low frame-rate constant. The setter stores
        /// values below that constant as the constant.
        /// </summary>
        public int RecordingFrameRate
        {
            get
            {
                if (_cameraProperties == null)
                    return Constants.RECORDING_FRAMERATE_LOW;

                return _cameraProperties.RecordingFrameRate;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }

                    _cameraProperties.RecordingFrameRate = value < Constants.RECORDING_FRAMERATE_LOW ? Constants.RECORDING_FRAMERATE_LOW : value;
                    NotifyPropertyChanged("RecordingFrameRate");
                }
            }
        }

        /// <summary>
        /// Without a camera the getter returns the low bit-rate constant. The setter raises values
        /// below Constants.RECORDING_FRAMERATE_LOW to that constant before storing.
        /// </summary>
        public int RecordingBitRate
        {
            get
            {
                if (_cameraProperties == null)
                    return Constants.RECORDING_BITRATE_LOW;

                return _cameraProperties.RecordingBitRate;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }

                    _cameraProperties.RecordingBitRate = value < Constants.RECORDING_FRAMERATE_LOW ? Constants.RECORDING_FRAMERATE_LOW : value;
                    NotifyPropertyChanged("RecordingBitRate");
                }
            }
        }

        /// <summary>
        /// The stored sensitivity is kept strictly between 0 and 1. Values ≤ 0 become 1 / Maximum,
        /// and values ≥ 1 become 1 − 1 / Maximum, which is 0.01 and 0.99 for a maximum of 100. The
        /// change event fires on every set while a camera exists, so listeners can follow the
        /// slider live.
        /// </summary>
        public float RecordingMotionSensitivity
        {
            get
            {
                if (_cameraProperties == null)
                    return Const.MOTION_DETECTION_DEFAULT_SENSITIVITY_RATIO;

                return _cameraProperties.RecordingMotionSensitivity;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }

                    _cameraProperties.RecordingMotionSensitivity = value <= 0 ? (float)(1 / _sliderMotionDetectionSensitivity.Maximum) :
                        value < 1 ? value : (1f - (float)(1 / _sliderMotionDetectionSensitivity.Maximum));

                    NotifyPropertyChanged("RecordingMotionSensitivity");

                    if (this.MotionDetectionSensitivityChanged != null)
                    {
                        MotionDetectionSensitivityChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// The duration is stored as given, with no range check here.
        /// </summary>
        public int RecordingMotionDuration
        {
            get
            {
                if (_cameraProperties == null)
                    return 0;

                return _cameraProperties.RecordingMotionDuration;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }

                    _cameraProperties.RecordingMotionDuration = value;
                    NotifyPropertyChanged("RecordingMotionDuration");
                }
            }
        }

        /// <summary>
        /// Stored as given; its handler writes it on every actual change after loading.
        /// </summary>
        public int RecordingBeforeMotionDuration
        {
            get
            {
                if (_cameraProperties == null)
                    return 0;

                return _cameraProperties.RecordingBeforeMotionDuration;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }

                    _cameraProperties.RecordingBeforeMotionDuration = value;
                    NotifyPropertyChanged("RecordingBeforeMotionDuration");
                }
            }
        }

        /// <summary>
        /// Stored as given, like the durations.
        /// </summary>
        public int MotionLastingThreshold
        {
            get
            {
                if (_cameraProperties == null)
                    return 0;

                return _cameraProperties.MotionLastingThreshold;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }

                    _cameraProperties.MotionLastingThreshold = value;
                    NotifyPropertyChanged("MotionLastingThreshold");
                }
            }
        }

        /// <summary>
        /// The alert switches below store their values directly into the shared settings. They set
        /// the change flag only after loading.
        /// </summary>
        public bool IsBeepOnMotion
        {
            get
            {
                if (_cameraProperties == null)
                    return false;
                return _cameraProperties.IsBeepOnMotion;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }

                    _cameraProperties.IsBeepOnMotion = value;
                    NotifyPropertyChanged("IsBeepOnMotion");
                }
            }
        }

        public bool IsBlinkingOnMotion
        {
            get
            {
                if (_cameraProperties == null)
                    return false;
                return _cameraProperties.IsBlinkingOnMotion;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }

                    _cameraProperties.IsBlinkingOnMotion = value;
                    NotifyPropertyChanged("IsBlinkingOnMotion");
                }
            }
        }

        public bool IsNotifyRemotlyOnMotion
        {
            get
            {
                if (_cameraProperties == null)
                    return false;

                return _cameraProperties.IsNotifyRemotlyOnMotion;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }

                    _cameraProperties.IsNotifyRemotlyOnMotion = value;
                    NotifyPropertyChanged("IsNotifyRemotlyOnMotion");
                }
            }
        }

        public bool IsSaveImageOnMotion
        {
            get
            {
                if (_cameraProperties == null)
                    return false;

                return _cameraProperties.IsSaveImageOnMotion;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    if (_isDataLoaded)
                    {
                        _isDataChanged = true;
                    }

                    _cameraProperties.IsSaveImageOnMotion = value;
                    NotifyPropertyChanged("IsSaveImageOnMotion");
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, the area list and canvas size setters do not set the change
        /// flag. The editor's close handler in _buttonAddMotionArea_OnClick does that.
        /// </summary>
        public IList<Polygon> MotionAreasList
        {
            get
            {
                if (_cameraProperties == null)
                    return null;

                return _cameraProperties.MotionAreasList;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    _cameraProperties.MotionAreasList = value;
                }
            }
        }

        /// <summary>
        /// Returns an empty Size without a camera; GetOriginalSizeMultiplier then takes its
        /// fallback branch.
        /// </summary>
        public Size MotionCanvasSize
        {
            get
            {
                if (_cameraProperties == null)
                    return new Size();

                return _cameraProperties.MotionCanvasSize;
            }

            set
            {
                if (_cameraProperties != null)
                {
                    _cameraProperties.MotionCanvasSize = value;
                }
            }
        }

        private void RadioRecordMode_OnChecked(object sender, RoutedEventArgs e)
        {
            // Only the flag and the event change here. The chosen mode is read from the radios and
            // stored in Save. License warnings are rechecked for the new mode.
            if (_isDataLoaded)
            {
                _isDataChanged = true;

                if (RecordModeChanged != null) RecordModeChanged(this, EventArgs.Empty);
                CheckDataValid();
            }
        }

        public bool IsDataChanged
        {
            get { return _isDataChanged; }
        }

        /// <summary>
        /// Returns NONE when neither recording radio is checked, which is the manual choice.
        /// </summary>
        public Const.RecordingMode RecordingMode
        {
            get
            {
                if (_radioRecordOnStart.IsChecked.GetValueOrDefault())
                    return Const.RecordingMode.CONTINUE;
                else if (_radioRecordOnMotion.IsChecked.GetValueOrDefault())
                    return Const.RecordingMode.MOTION_DETECTION;
                else
                    return Const.RecordingMode.NONE;
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            // Raised on the caller's thread; callers here run on the UI thread.
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The inverse of the slider handler: value = (1 − sensitivity) × Maximum, so 0.3 with a
        /// maximum of 100 gives 70. A loaded camera is expected.
        /// </summary>
        public void UpdateMotionDetectionSlider()
        {
            _sliderMotionDetectionSensitivity.Value = (1f - _cameraProperties.RecordingMotionSensitivity) * _sliderMotionDetectionSensitivity.Maximum;
        }

        private void ScheduleWeekDay_WeekDayChecked(object sender, EventArgs e)
        {
            // Copies the sender's checked state to every row of the same day, including the
            // sender, so a day's ranges are switched together.
            ScheduleValuesChanged();
            ScheduleWeekDay scheduleWeekDay = sender as ScheduleWeekDay;
            if (scheduleWeekDay != null)
            {
                var dayPanel = LogicalTreeHelper.FindLogicalNode(_panelSchedule, DayPanelPrefix + ((int)scheduleWeekDay.DayOfWeek).ToString()) as StackPanel;

                foreach (var child in dayPanel.Children)
                {
                    var childSchedule = child as ScheduleWeekDay;
                    if (childSchedule != null)
                    {
                        childSchedule.IsChecked = scheduleWeekDay.IsChecked;
                    }
                }
            }
        }

        private void ScheduleWeekDay_TimeRangeChanged(object sender, EventArgs e)
        {
            ScheduleValuesChanged();
        }

        /// <summary>
        /// Ignored until data is loaded. Otherwise it sets the flag and tells listeners the
        /// schedule changed.
        /// </summary>
        private void ScheduleValuesChanged()
        {
            if (_isDataLoaded)
            {
                _isDataChanged = true;

                if (ScheduleChanged != null) ScheduleChanged(this, EventArgs.Empty);
            }
        }

        private void _buttonAddSchedule_Click(object sender, RoutedEventArgs e)
        {
            // Only marks the schedule as set; the existing rows and stored ranges stay as they
            // are.
            IsRecordingScheduleSet = true;
            ScheduleValuesChanged();
        }

        private async void _buttonRemoveSchedule_Click(object sender, RoutedEventArgs e)
        {
            // Clears the stored ranges, then rebuilds the grid at Background priority and awaits
            // the rebuild before flagging the change. With the list empty and no schedule set, the
            // rebuilt grid shows every day checked for 00:00–24:00.
            IsRecordingScheduleSet = false;

            if (_cameraProperties != null && _cameraProperties.RecordingSchedule != null)
            {
                _cameraProperties.RecordingSchedule.Clear();

                await Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        LoadSchedule();
                    }), DispatcherPriority.Background);
            }

            ScheduleValuesChanged();
        }

        public bool IsRecordingScheduleSet
        {
            get
            {
                // Returns false without a camera. The setter expects a camera and also rechecks
                // the license warnings.
                return _cameraProperties != null && _cameraProperties.IsRecordingScheduleSet;
            }

            set
            {
                _cameraProperties.IsRecordingScheduleSet = value;
                NotifyPropertyChanged("IsRecordingScheduleSet");
                CheckDataValid();
            }
        }

        public bool IsThumbAvailable { get; set; }

        /// <summary>
        /// Only the Arrow edition is restricted. Motion recording is denied, and a schedule
        /// combined with any mode but manual shows the schedule warning. When both apply, the
        /// schedule message replaces the motion one. The icons are hidden first so that old
        /// warnings clear, and the tab banner follows the result.
        /// </summary>
        private bool CheckDataValid()
        {
            bool canSaveData = true;
            string message = string.Empty;

            _recordOnMotionAlertIcon.Visibility = Visibility.Hidden;
            _recordOnScheduleAlertIcon.Visibility = Visibility.Hidden;

            if (MainWindow.LicenseEdition == Const.LicenseEdition.Arrow)
            {
                try
                {
                    // A failure while reading the radio counts as denied.
                    canSaveData = !_radioRecordOnMotion.IsChecked.GetValueOrDefault();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    canSaveData = false;
                }

                if (!canSaveData)
                {
                    message = Properties.Resources.RecordingSettingsControl_RecordOnMotionDenied_Warning;
                    _recordOnMotionAlertIcon.Visibility = Visibility.Visible;
                }

                if (IsRecordingScheduleSet && !_radioManually.IsChecked.GetValueOrDefault())
                {
                    canSaveData = false && false;
                    message = Properties.Resources.RecordingSettingsControl_RecordOnScheduleDenied_Warning;
                    _recordOnScheduleAlertIcon.Visibility = Visibility.Visible;
                }
                else
                {
                    _recordOnScheduleAlertIcon.Visibility = Visibility.Hidden;
                }
            }

            if (canSaveData)
            {
                _panelTabWarning.Visibility = Visibility.Collapsed;
                _labelTabWarning.Text = string.Empty;
            }
            else
            {
                _panelTabWarning.Visibility = Visibility.Visible;
                _labelTabWarning.Text = message;
            }

            return canSaveData;
        }

        private void _buttonAddMotionArea_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the area editor modally. On every close, its polygons and canvas size replace
            // the stored ones and the change flag is set. The canvas is then rebuilt and rescaled,
            // and MotionAreaChanged fires.
            MotionAreaWindow motionAreaWindow = GetMotionAreaWindow(CameraId);
            motionAreaWindow.Closing += (s, evt) =>
            {
                this.MotionAreasList = motionAreaWindow.GetPolygons();
                this.MotionCanvasSize = motionAreaWindow.GetCanvasSize();
                _isDataChanged = true;
                this.LoadMotionDetectedAreas();
                UpdateAreas((float)(1 / this.GetOriginalSizeMultiplier()));

                if (this.MotionAreaChanged != null)
                {
                    this.MotionAreaChanged(this, EventArgs.Empty);
                }
            };

            motionAreaWindow.ShowDialog();
        }

        private MotionAreaWindow GetMotionAreaWindow(long cameraId)
        {
            // The editor gets the thumbnail path, the rotation, the mirroring and the current
            // areas. It is centred on the main window at 75% of that window's current size.
            string imageThumb = string.Format(Const.ThumbNailFileMask, cameraId);

            MotionAreaWindow motionAreaWindow = new MotionAreaWindow(
                _cameraProperties.Name,
                imageThumb,
                _cameraProperties.RotateAngle,
                _cameraProperties.IsReflect,
                MotionAreasList,
                MotionCanvasSize)
            {
                Owner = this.ParentWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = this.ParentWindow.ActualWidth * 0.75,
                Height = this.ParentWindow.ActualHeight * 0.75
            };

            return motionAreaWindow;
        }

        public float CameraRotateAngle
        {
            get
            {
                // Without a camera no rotation is reported, and both reflect values are 1.
                if (_cameraProperties == null)
                    return 0f;
                return _cameraProperties.RotateAngle;
            }
        }

        public float CameraReflectValueX
        {
            get
            {
                // Mirroring flips X when the rotation is an even multiple of 90°, as at 0° and
                // 180°, and flips Y otherwise. So 90° gives X = 1 and Y = −1.
                if (_cameraProperties == null)
                    return 1f;

                return _cameraProperties.IsReflect && ((CameraRotateAngle / 90f) % 2f == 0) ? -1 : 1;
            }
        }

        public float CameraReflectValueY
        {
            get
            {
                // The counterpart of X: −1 only when mirrored and the quarter-turn count is not
                // even.
                if (_cameraProperties == null)
                    return 1f;

                return _cameraProperties.IsReflect && ((CameraRotateAngle / 90f) % 2f > 0) ? -1 : 1;
            }
        }
    }
}
