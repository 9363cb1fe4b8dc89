/*
 * Models a weekly time window, one day of the week with an inclusive time-of-day span, and tests
 * whether a moment falls inside it. It can be built from explicit values or parsed from text.
 * ToString passes the day as its number and both bounds as tick counts to a shared format string.
 */
using System;

namespace IpCameraViewer.Tools
{
    public class TimeRangeInWeekDay
    {
        private DayOfWeek _dayOfWeek;
        private TimeSpan _timeFrom;
        private TimeSpan _timeTo;
        private bool _isNeedToBeRemoved;

        public TimeRangeInWeekDay(DayOfWeek dayOfWeek, TimeSpan timeFrom, TimeSpan timeTo)
        {
            // Equal bounds are accepted, giving a window of a single instant.
            if (timeFrom > timeTo)
                throw new ArgumentException(Errors.STR_TimeFromCanNotBeBiggerThanTimeToParam + timeFrom + Errors.STR_TimeToParamIs + timeTo);

            _dayOfWeek = dayOfWeek;
            _timeFrom = timeFrom;
            _timeTo = timeTo;
        }

        public TimeRangeInWeekDay(string dateTimeAsString)
        {
            try
            {
                // Expects the day first, then the start and end as tick counts, split on ':' or
                // '/'. Enum.Parse accepts the day as a name or as its number.
                var items = dateTimeAsString.Split(':', '/');

                _dayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), items[0]);
                _timeFrom = new TimeSpan(long.Parse(items[1]));
                _timeTo = new TimeSpan(long.Parse(items[2]));
            }
            catch (Exception ex)
            {
                // A parse failure is only logged, so the fields keep their defaults: Sunday, with
                // both bounds zero.
                Monitoring.Logger.Error(ex);
            }
        }

        public bool IsDateTimeInRange(DateTime dateTime)
        {
            // Both bounds are inclusive. With Monday 08:00 to 17:00, Monday at 17:00 is in range,
            // but Tuesday at 09:00 is not.
            if (dateTime.DayOfWeek == _dayOfWeek && dateTime.TimeOfDay >= _timeFrom && dateTime.TimeOfDay <= _timeTo)
                return true;

            return false;
        }

        public DayOfWeek DayOfWeek { get => _dayOfWeek; set => _dayOfWeek = value; }

        public TimeSpan TimeFrom { get => _timeFrom; set => _timeFrom = value; }

        public TimeSpan TimeTo { get => _timeTo; set => _timeTo = value; }

        public bool IsNeedToBeRemoved { get => _isNeedToBeRemoved; set => _isNeedToBeRemoved = value; }

        public override string ToString()
        {
            return string.Format(StringEntries.Format_K_0_1, (int)_dayOfWeek, _timeFrom.Ticks, _timeTo.Ticks);
        }
    }
}
