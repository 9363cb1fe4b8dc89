// Stand-in for the CustomCalendar library, which no registry here serves. ArchiveCalendar uses
// only the members of a WPF Calendar (dates, blackout dates and their change events).
using System.Windows.Controls;

namespace CustomCalendar
{
	public class MonthViewCalendar : Calendar
	{
	}
}
