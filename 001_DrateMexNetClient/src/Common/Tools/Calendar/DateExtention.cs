using System;

namespace Common.Tools.Calendar
{
	public static class DateExtention
	{
		// Whole calendar months from the month of begin to the month of date; days are ignored.
		public static int MonthsFrom(this DateTime date, DateTime begin)
		{
			return (date.Year - begin.Year) * 12 + date.Month - begin.Month;
		}
	}
}
