/*
 * Wraps an inner calendar control and passes its display range, blackout dates, selected date and
 * display date straight through as properties of this control. It re-raises the inner calendar's
 * selection and display-date change events to outside subscribers.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Interaction logic for ArchiveCalendar.xaml
    /// </summary>
    public partial class ArchiveCalendar : UserControl
    {
        public event Action<object, SelectionChangedEventArgs> SelectedDatesChanged;
        public event Action<object, CalendarDateChangedEventArgs> DisplayDateChanged;

        public ArchiveCalendar()
        {
            InitializeComponent();
        }

        private void MonthViewCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Forwards the inner calendar's sender and arguments unchanged, so subscribers see the
            // inner calendar as the source; nothing is raised while no one has subscribed.
            SelectedDatesChanged?.Invoke(sender, e);
        }

        private void MonthViewCalendar_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            DisplayDateChanged?.Invoke(sender, e);
        }

        public DateTime? DisplayDateStart
        {
            get => _calendar.DisplayDateStart;
            set => _calendar.DisplayDateStart = value;
        }

        public DateTime? DisplayDateEnd
        {
            get => _calendar.DisplayDateEnd;
            set => _calendar.DisplayDateEnd = value;
        }

        /// <summary>
        /// Returns the inner calendar's own collection, so dates added here are blacked out
        /// directly on it.
        /// </summary>
        public CalendarBlackoutDatesCollection BlackoutDates => _calendar.BlackoutDates;

        public DateTime? SelectedDate
        {
            get => _calendar.SelectedDate;
            set
            {
                // A date the inner calendar rejects on assignment is logged and swallowed, so the
                // caller never receives the exception.
                try
                {
                    _calendar.SelectedDate = value;
                }
                catch (Exception ex)
                {
                    Monitoring.Logger.Error(ex);
                }
            }
        }

        public DateTime DisplayDate
        {
            get => _calendar.DisplayDate;
            set
            {
                _calendar.DisplayDate = value;
            }
        }
    }
}
