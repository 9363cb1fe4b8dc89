/*
 * A WPF user control for one row of a weekly schedule, holding one weekday's time range in a
 * TimeRangeInWeekDay that its properties read and write directly. Setting TimeFrom or TimeTo drops
 * the seconds and keeps start no later than end by moving the other bound along. It then raises
 * PropertyChanged and TimeRangeChanged. A parent row always shows its checkbox and may raise
 * AddRangeClicked, while a non-parent row hides the checkbox and may raise RemoveRangeClicked.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using IpCameraViewer.Tools;

namespace IpCameraViewer.Control
{
	/// <summary>
	/// Interaction logic for ScheduleWeekDay.xaml
	/// </summary>
	public partial class ScheduleWeekDay : INotifyPropertyChanged
	{
		private TimeRangeInWeekDay _timeRangeInWeekDay;
		private bool _isParentRecord;

		public event PropertyChangedEventHandler PropertyChanged;
		
		public event EventHandler WeekDayChecked;
		public event EventHandler TimeRangeChanged;

		public event EventHandler AddRangeClicked;
		public event EventHandler RemoveRangeClicked;
		
		public ScheduleWeekDay(bool isParent, DayOfWeek dayOfWeek, TimeSpan timeFrom, TimeSpan timeTo, bool isChecked):this(isParent, new TimeRangeInWeekDay(dayOfWeek, timeFrom, timeTo), isChecked)
		{
			
		}
		
		public ScheduleWeekDay(bool isParent, TimeRangeInWeekDay timeRangeInWeekDay, bool isChecked)
		{
			// The range is assigned before InitializeComponent, and IsChecked is set only after
			// it, because the IsChecked setter uses _checkWeekDay, which exists only once
			// InitializeComponent has run.
			_timeRangeInWeekDay = timeRangeInWeekDay;
			InitializeComponent();
			
			IsParentRecord = isParent;
			IsChecked = isChecked;
		}

		private void _checkWeekDay_CheckChanged(object sender, RoutedEventArgs e)
		{
			WeekDayChecked?.Invoke(this, e);
		}

		/// <summary>
		/// The DayOfWeek enum runs from Sunday as 0 to Saturday as 6, so rows can be sorted by
		/// weekday with this value.
		/// </summary>
		public int OrderNum => (int)_timeRangeInWeekDay.DayOfWeek;
		public string WeekDayName => System.Globalization.DateTimeFormatInfo.CurrentInfo.GetDayName(_timeRangeInWeekDay.DayOfWeek);

		public DayOfWeek DayOfWeek
		{
			get => _timeRangeInWeekDay.DayOfWeek;
			set
			{
				// No equality check is made here, and the two derived properties are notified
				// because both are computed from DayOfWeek.
				_timeRangeInWeekDay.DayOfWeek = value;
				NotifyPropertyChanged(nameof(OrderNum));
				NotifyPropertyChanged(nameof(WeekDayName));
			}
		}

		public TimeSpan TimeFrom
		{
			get => _timeRangeInWeekDay.TimeFrom;
			set
			{
				// Seconds and milliseconds are dropped, so 08:30:45 becomes 08:30:00, and the
				// equality check below then stops a repeat notification.
				var newTimeStamp = new TimeSpan(value.Hours, value.Minutes,  0);
				if (_timeRangeInWeekDay.TimeFrom == newTimeStamp)
					return;
				
				
				// A start at or past the end pulls the end up to it: with end 09:00, setting start
				// to 10:00 leaves both at 10:00, so TimeTo is notified too.
				if (newTimeStamp >= _timeRangeInWeekDay.TimeTo)
				{
					_timeRangeInWeekDay.TimeFrom = newTimeStamp;
					_timeRangeInWeekDay.TimeTo = newTimeStamp;
					
					NotifyPropertyChanged(nameof(TimeTo));
				}
				else
				{
					_timeRangeInWeekDay.TimeFrom = newTimeStamp;
				}
				
				NotifyPropertyChanged(nameof(TimeFrom));
				TimeRangeChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public TimeSpan TimeTo
		{
			get => _timeRangeInWeekDay.TimeTo;
			set
			{
				TimeSpan newTimeStamp = new TimeSpan();
				// 23:59 is stored as 23:59:59 so that a range ending at the last minute covers the
				// rest of the day.
				if (value.Hours == 23 && value.Minutes == 59)
				{
					// Edge case when user set maximum 24:00 but by TimeSpan value must be 23:59
					newTimeStamp = new TimeSpan(value.Hours, value.Minutes, 59);
				}
				else
				{
					newTimeStamp = new TimeSpan(value.Hours, value.Minutes, 0);
				}

				if (_timeRangeInWeekDay.TimeTo == newTimeStamp)
					return;
				
				// An end at or before the start pushes the start down to it, which keeps TimeFrom
				// <= TimeTo in every case.
				if (newTimeStamp <= _timeRangeInWeekDay.TimeFrom)
				{
					_timeRangeInWeekDay.TimeTo = newTimeStamp;
					_timeRangeInWeekDay.TimeFrom = newTimeStamp;
					NotifyPropertyChanged(nameof(TimeFrom));

				}
				else
				{
					_timeRangeInWeekDay.TimeTo = newTimeStamp;
				}
				NotifyPropertyChanged(nameof(TimeTo));
				TimeRangeChanged?.Invoke(this, EventArgs.Empty);

			}
		}

		public bool? IsChecked
		{
			get => _checkWeekDay.IsChecked;
			set
			{
				_checkWeekDay.IsChecked = value;
				// A parent row always shows the checkbox. A child row hides it but keeps its space
				// when checked, and collapses it, freeing the space, otherwise.
				if (IsParentRecord)
				{
					_checkWeekDay.Visibility = Visibility.Visible;	
				}
				else
				{
					if (value == true)
					{
						_checkWeekDay.Visibility = Visibility.Hidden;
					}
					else
					{
						_checkWeekDay.Visibility = Visibility.Collapsed;
					}
				}
			}
		}

		public bool IsParentRecord
		{
			get => _isParentRecord;
			set
			{
				_isParentRecord = value;
				NotifyPropertyChanged(nameof(IsParentRecord));
			}
		}

		private void NotifyPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private void buttonAdd_Click(object sender, RoutedEventArgs e)
		{
			// Only parent rows may add ranges and only child rows may remove them, so the wrong
			// kind of row throws instead of raising the event.
			if (IsParentRecord is false)
				throw new InvalidOperationException("Operation is not allowed for dependend ranges");

			AddRangeClicked?.Invoke(this, EventArgs.Empty);
		}
		
		private void buttonRemove_Click(object sender, RoutedEventArgs e)
		{
			if(IsParentRecord)
				throw new InvalidOperationException("Operation is not allowed for root ranges");

			RemoveRangeClicked?.Invoke(this, EventArgs.Empty);
		}
	}
}
