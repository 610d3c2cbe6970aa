// Stand-in for the company server: the command line entry, "DrateMex.Server.exe --port 8080
// [--user identity:password[:app id[:right,right...]]]... [--data <folder>] [--update <zip>]"; a user works in the
// program copy given (1 when none is), which the first login offers, with the rights given; the user given again adds
// that copy and those rights. --data: table files (a sync upload's) every copy gets with its full data; --update: the
// program update (BinUpdate).
using System;
using System.Collections.Generic;
using System.IO;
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
			string data = null, update = null;
			for (var i = 0; i < args.Length - 1; i++)
				if (args[i] == "--port")
					port = int.Parse(args[i + 1]);
				else if (args[i] == "--user")
					users.Add(args[i + 1]);
				else if (args[i] == "--data")
					data = args[i + 1];
				else if (args[i] == "--update")
					update = args[i + 1];
			using (var server = new Server(port).Start()) {
				foreach (var user in users.Select(x => x.Split(':'))) {
					var app = user.Length > 2 ? uint.Parse(user[2]) : 1;
					var rights = user.Length > 3 ? user[3].Split(',') : new string[0];
					var known = server.Users.FirstOrDefault(x => String.Equals(x.Identity, user[0], StringComparison.OrdinalIgnoreCase));
					if (known == null)
						server.AddUser(user[0], user[1], homeAppId: app, permissions: rights);
					else
						known.Permissions.AddRange(rights.Except(known.Permissions));
					server.AddApp(user[0], app, $"Копия {app}");
				}
				if (data != null)
					server.AddTables(data);
				if (update != null)
					server.BinUpdate = File.ReadAllBytes(update);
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
