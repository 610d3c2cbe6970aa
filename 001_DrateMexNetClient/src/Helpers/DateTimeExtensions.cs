/*
 * Returns the next date on the given weekday, one to seven days ahead and never the same date.
 */
using System;

namespace DrateMex.Net.Client.Helpers
{
    public static class DateTimeExtensions
	{
		public static DateTime NextDayOfWeek(this DateTime date, DayOfWeek day)
		{
			//цепляем переход через воскресенье
			var delta = (day - date.DayOfWeek + 6) % 7 + 1;
			return date.AddDays(delta);
		}
	}
}
