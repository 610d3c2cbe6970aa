using System;
using log4net;

namespace DrateMex.Net.Client
{
	public static class Program
	{
		public static ILog Log = LogManager.GetLogger(typeof(Program));

		[STAThread]
		public static int Main(string[] args)
		{
			return 0;
		}
	}
}
