// Stand-in for the company server: the command line entry, "DrateMex.Server.exe --port 8080 [--user identity:password[:app id]]...";
// a user works in the program copy given (1 when none is), which the first login offers.
using System;
using System.Collections.Generic;
using System.Linq;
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
				foreach (var user in users.Select(x => x.Split(':'))) {
					var app = user.Length > 2 ? uint.Parse(user[2]) : 1;
					server.AddUser(user[0], user[1], homeAppId: app);
					server.AddApp(user[0], app, $"Копия {app}");
				}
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
