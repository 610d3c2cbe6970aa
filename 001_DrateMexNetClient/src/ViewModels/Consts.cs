using System;

namespace DrateMex.Net.Client.ViewModels
{
	// Pauses of the screens' reactive chains.
	public static class Consts
	{
		// Typing in a search box: query once the user paused.
		public static TimeSpan TextInputLoadTimeout = TimeSpan.FromMilliseconds(500);
		// A filter changed (dates, check boxes): reload once the changes settled.
		public static TimeSpan FilterUpdateTimeout = TimeSpan.FromMilliseconds(300);
		// Moving through a grid: load the details of the row the user stopped on.
		public static TimeSpan ScrollLoadTimeout = TimeSpan.FromMilliseconds(250);
		public static TimeSpan LoadOrderHistoryTimeout = TimeSpan.FromMilliseconds(200);
		// How long an inline warning or information stays visible.
		public static TimeSpan WarningTimeout = TimeSpan.FromSeconds(5);
		public static TimeSpan InfoTimeout = TimeSpan.FromSeconds(3);
	}
}
