/*
 * Hosts a timeline tray with hour and minute bands and keeps its position in step with the two-way
 * bindable CurrentDayTime. The visible window is limited to the chain of recorded ranges around
 * that moment, or to its calendar day when there are none. Setting Ranges computes those limits
 * with CoundMinMaxLimits and draws each range as a duration event. Setting CurrentDayTime runs
 * SetCurrentDayTime, which recomputes limits when the day changes and then moves the tray. Drag
 * begin and end on either band toggle _isDragged, which tells the tray's date-change handler
 * whether a move writes into CurrentDayTime or is pulled back to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IpCameraViewer.Tools;
using IpCameraViewer.Properties;
using TimelineLibrary;
using Monitoring;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Логика взаимодействия для TimelinePanel.xaml
    /// </summary>
    public partial class TimelinePanel : UserControl
    {
        #region Events
        /// <summary>
        /// Raised with the clicked date only; the click point the tray supplies is dropped.
        /// </summary>
        public event Action<DateTime> TimelineDoubleClick;
        /// <summary>
        /// During a drag it carries the tray's new date; otherwise it carries CurrentDayTime, and
        /// the tray is then reset to that value.
        /// </summary>
        public event Action<DateTime> CurrentDateChanged;

        public event Action BeginDrag;
        public event Action EndDrag;
        #endregion
        #region Fields
        /// <summary>
        /// True between a begin-drag and an end-drag from either band; timeline_CurrentDateChanged
        /// uses it to choose between taking the tray's move and undoing it.
        /// </summary>
        private bool _isDragged;
        /// <summary>
        /// Set only while a drag writes CurrentDayTime, so OnCurrentTimeChanged can tell that
        /// change apart and leave the scrolling running.
        /// </summary>
        private bool _isMoveTimepanel;
        #endregion
        #region Constructors
        public TimelinePanel()
        {
            InitializeComponent();
            TimeTray.CurrentDateChanged += new EventHandler(timeline_CurrentDateChanged);
            TimeTray.TimelineDoubleClick += new DoubleClick(timeline_TimelineDoubleClick);
            IsEnabledChanged += TimelinePanel_IsEnabledChanged;

            // Both bands share these handlers, so a drag on either one drives the single
            // _isDragged flag.
            _timelineMinutes.OnCanvasBeginDrag += Timeline_OnCanvasBeginDrag;
            _timelineHours.OnCanvasBeginDrag += Timeline_OnCanvasBeginDrag;

            _timelineMinutes.OnCanvasEndDrag += Timeline_OnCanvasEndDrag;
            _timelineHours.OnCanvasEndDrag += Timeline_OnCanvasEndDrag;
        }

        private void TimelinePanel_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A disabled panel stays visible but is drawn at half opacity.
            if ((bool)e.NewValue)
            {
                Opacity = 1;
            }
            else
            {
                Opacity = 0.5;
            }
        }

        private void timeline_CurrentDateChanged(object sender, EventArgs e)
        {
            if (_isDragged)
            {
                if (CurrentDateChanged != null) CurrentDateChanged(((TimelineTray)sender).CurrentDateTime);
                _isMoveTimepanel = true;
                // Assigning the property runs OnCurrentTimeChanged and then SetCurrentDayTime,
                // which writes the tray again; the flag around it keeps StopInertialScroll from
                // being called.
                CurrentDayTime = ((TimelineTray)sender).CurrentDateTime;
                _isMoveTimepanel = false;
            }
            else
            {
                // Outside a drag the tray is put back to CurrentDayTime, but only when
                // CurrentDateChanged has a subscriber; with none, the tray keeps its new position.
                if (CurrentDateChanged != null)
                {
                    CurrentDateChanged(CurrentDayTime);
                    ((TimelineTray)sender).CurrentDateTime = CurrentDayTime;
                }
            }
        }

        private void timeline_TimelineDoubleClick(DateTime date, Point point)
        {
            if (TimelineDoubleClick != null) TimelineDoubleClick(date);
        }

        /// <summary>
        /// The DateTime.Now default is read once, when this static field is initialised, so every
        /// panel shares that default. PropertyChanged as the trigger pushes each step of a drag to
        /// a bound source.
        /// </summary>
        public static readonly DependencyProperty CurrentDayTimeProperty =
            DependencyProperty.Register(
                "CurrentDayTime", typeof(DateTime), typeof(TimelinePanel),
                new FrameworkPropertyMetadata(DateTime.Now,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Journal,
                    OnCurrentTimeChanged, CoerceCurrentTime, true, System.Windows.Data.UpdateSourceTrigger.PropertyChanged));

        public DateTime CurrentDayTime
        {
            get => (DateTime)GetValue(CurrentDayTimeProperty);

            set => SetValue(CurrentDayTimeProperty, value);
        }

        private static void OnCurrentTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimelinePanel ctrl = d as TimelinePanel;

            if (ctrl != null && (DateTime)e.NewValue != (DateTime)e.OldValue)
            {
                ctrl.SetCurrentDayTime((DateTime)e.NewValue);
                // Only a change coming from outside the drag path stops the inertial scroll of
                // both bands.
                if (!ctrl._isMoveTimepanel) ctrl.StopInertialScroll();
            }
        }

        public void SetCurrentDayTime(DateTime newVal)
        {
            DateTime startDayTime, endDayTime;

            if (Ranges != null && Ranges.Count > 0)
            {
                // Limits are rebuilt only when the new value falls on a different calendar day
                // from the tray's current date.
                if (newVal.Date != TimeTray.CurrentDateTime.Date)
                {
                    CoundMinMaxLimits(newVal);
                    TimeTray.RefreshEvents();
                }
            }

            // проверяем ограничение временной-линии на дату текущего дня
            if (Ranges == null || Ranges.Count == 0 || MinDayTime == DateTime.MinValue || MaxDayTime == DateTime.MinValue)
            {
                // For a new value of 5 Mar 14:30, the window becomes 5 Mar 00:00:00 to 5 Mar
                // 23:59:59.
                endDayTime = newVal.Date.AddDays(1).AddSeconds(-1);
                startDayTime = newVal.Date;
            }
            else
            {
                startDayTime = MinDayTime;
                endDayTime = MaxDayTime;
            }
            // The order of assignments keeps Min from passing Max at every step. Example: the tray
            // shows 1 Mar and the new window is 5 Mar, so Max moves first to 5 Mar 23:59:59, then
            // Min moves to 5 Mar 00:00. When the new window lies earlier, Min is lowered first and
            // Max is set last.
            if (TimeTray.MaxDateTime <= startDayTime)
            {
                TimeTray.MaxDateTime = endDayTime;
                TimeTray.MinDateTime = startDayTime;
                TimeTray.CurrentDateTime = newVal;
            }
            else if (TimeTray.MinDateTime >= endDayTime)
            {
                TimeTray.MinDateTime = startDayTime;
                TimeTray.CurrentDateTime = newVal;
                TimeTray.MaxDateTime = endDayTime;
            }
            else
            {
                TimeTray.CurrentDateTime = newVal;
                TimeTray.MinDateTime = startDayTime;
                TimeTray.MaxDateTime = endDayTime;
            }
        }

        private static object CoerceCurrentTime(DependencyObject d, object value)
        {
            // The value is passed through unchanged.
            return value;
        }

        public static readonly DependencyProperty RangesProperty =
           DependencyProperty.Register("Ranges", typeof(IList<DateRange>), typeof(TimelinePanel),
             new FrameworkPropertyMetadata(new PropertyChangedCallback(OnRangesChanged)));

        public IList<DateRange> Ranges
        {
            get => (IList<DateRange>)GetValue(RangesProperty);
            set => SetValue(RangesProperty, value);
        }

        private static void OnRangesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimelinePanel ctrl = d as TimelinePanel;

            // Only a non-null list that is a different instance is handled. Limits are computed
            // around the present CurrentDayTime, but the tray window is not moved here.
            if (ctrl != null && e.NewValue != null && e.NewValue != e.OldValue)
            {
                IList<DateRange> ranges = e.NewValue as IList<DateRange>;
                if (ranges != null)
                {
                    ctrl.CoundMinMaxLimits(ctrl.CurrentDayTime);
                    ctrl.InitEvents(ranges);
                }
            }
        }

        public void CoundMinMaxLimits(DateTime forDate)
        {
            bool isMinDatetimeFind = false;
            bool isMaxDatetimeFind = false;

            if (Ranges != null && Ranges.Count > 0)
            {
                // The ranges that began at or before forDate, latest end first. The loop walks
                // back from the first of these, extending the lower limit through ranges separated
                // by at most one calendar day.
                IEnumerable<DateRange> enumDatesRangesForDate =
                (from d in Ranges where forDate >= d.BeginTime select d).OrderByDescending(o => o.EndTime);

                if (enumDatesRangesForDate != null && enumDatesRangesForDate.Count() > 0)
                {
                    MinDayTime = enumDatesRangesForDate.First().BeginTime;
                    foreach (var dr in enumDatesRangesForDate)
                    {
                        // Example for forDate 10 Mar 12:00 with ranges ending 10 Mar, 9 Mar and 5
                        // Mar. The 9 Mar range is one day back, so Min moves to its begin on 8
                        // Mar. The 5 Mar range is three days from 8 Mar, so the loop stops there.
                        if ((MinDayTime.Date - dr.EndTime.Date).TotalDays > 1) break;
                        MinDayTime = dr.BeginTime;
                    }
                    isMinDatetimeFind = true;
                }

                // This mirrors the lower-limit search: ranges ending at or after forDate, in
                // ascending end order, are chained forward while the next one begins no more than
                // one calendar day after the current maximum.
                enumDatesRangesForDate = (from d in Ranges where forDate <= d.EndTime select d).OrderBy(o => o.EndTime);

                if (enumDatesRangesForDate != null && enumDatesRangesForDate.Count() > 0)
                {
                    MaxDayTime = enumDatesRangesForDate.First().EndTime;
                    foreach (DateRange dr in enumDatesRangesForDate)
                    {
                        if ((dr.BeginTime.Date - MaxDayTime.Date).TotalDays > 1) break;
                        MaxDayTime = dr.EndTime;
                    }
                    isMaxDatetimeFind = true;
                }
            }

            // A limit that is not found becomes DateTime.MinValue.
            // SetCurrentDayTime reads that as "use the whole day".
            if (!isMinDatetimeFind)
            {
                MinDayTime = DateTime.MinValue;
            }
            if (!isMaxDatetimeFind)
            {
                MaxDayTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// DateTime.MinValue in either property means no limit was found for the date.
        /// </summary>
        public DateTime MinDayTime { get; set; }
        public DateTime MaxDayTime { get; set; }

        private void InitEvents(IList<DateRange> ranges)
        {
            IList<TimelineEvent> events = new List<TimelineEvent>();
            foreach (DateRange dateRange in ranges)
            {
                String title = IpCameraViewer.Properties.Resources.Timeline_Tooltip + ": ";
                // The tooltip shows times only when a range starts and ends on the same day;
                // otherwise it shows full dates and times.
                if (dateRange.BeginTime.Date == dateRange.EndTime.Date)
                {
                    title += dateRange.BeginTime.ToLongTimeString() + " - " + dateRange.EndTime.ToLongTimeString();
                }
                else
                {
                    title += dateRange.BeginTime.ToString() + " - " + dateRange.EndTime.ToString();
                }
                // Every range goes on row 0 as a duration bar coloured LimeGreen.
                TimelineEvent ev = new TimelineEvent
                {
                    StartDate = dateRange.BeginTime,
                    EndDate = dateRange.EndTime,
                    Title = title,
                    EventColor = "LimeGreen",
                    RowOverride = 0,
                    TopOverride = 0.0,
                    IsDuration = true
                };
                events.Add(ev);
            }
            // The whole list is handed over in one call, built fresh from the given ranges.
            TimeTray.ResetEvents(events, true);
        }

        public void StopInertialScroll()
        {
            _timelineHours.StopInertialScroll();
            _timelineMinutes.StopInertialScroll();
        }

        private void Timeline_OnCanvasBeginDrag(Point obj)
        {
            // Between this call and the matching end-drag, tray date changes are written into
            // CurrentDayTime.
            _isDragged = true;

            if (BeginDrag != null)
            {
                BeginDrag();
            }
        }

        private void Timeline_OnCanvasEndDrag(Point obj)
        {
            _isDragged = false;

            if (EndDrag != null)
            {
                EndDrag();
            }
        }

        #endregion
    }
}
