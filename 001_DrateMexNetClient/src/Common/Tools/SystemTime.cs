using System;

namespace Common.Tools
{
	// The program's clock; tests replace Now.
	public static class SystemTime2
	{
		public static Func<DateTime> Now = () => DateTime.Now;

		public static DateTime Today()
		{
			return Now().Date;
		}
	}

	// The older name of the same clock.
	public static class SystemTime
	{
		public static DateTime Today()
		{
			return SystemTime2.Today();
		}
	}
}
