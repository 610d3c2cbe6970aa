// Stand-in for the company server: the command line entry, "DrateMex.Server.exe --port 8080 [--user identity:password]...".
using System;
using System.Collections.Generic;
using System.Threading;

namespace DrateMex.Server
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var port = 8080;
			var users = new List<string>();
			for (var i = 0; i < args.Length - 1; i++)
				if (args[i] == "--port")
					port = int.Parse(args[i + 1]);
				else if (args[i] == "--user")
					users.Add(args[i + 1]);
			using (var server = new Server(port).Start()) {
				foreach (var user in users)
					server.AddUser(user.Substring(0, user.IndexOf(':')), user.Substring(user.IndexOf(':') + 1));
				Console.WriteLine($"Listening on {server.Url}, Ctrl+C to stop");
				var stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (s, e) => {
					e.Cancel = true;
					stop.Set();
				};
				stop.WaitOne();
			}
			return 0;
		}
	}
}
