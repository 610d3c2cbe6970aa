// Stand-in for the national medicine-marking system's API: the command line entry,
// "Marking.Server.exe --port 8090 [--client id:secret[:place,place...]]... [--sgtin code:place[:sscc]]...".
using System;
using System.Threading;

namespace Marking.Server
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var port = 8090;
			for (var i = 0; i < args.Length - 1; i++)
				if (args[i] == "--port")
					port = int.Parse(args[i + 1]);
			using (var server = new MarkingServer(port).Start()) {
				for (var i = 0; i < args.Length - 1; i++) {
					var parts = args[i + 1].Split(':');
					if (args[i] == "--client")
						server.AddClient(parts[0], parts[1],
							server.AddMember(parts[0], null, parts.Length > 2 ? parts[2].Split(',') : new string[0]));
					else if (args[i] == "--sgtin")
						server.AddSgtin(parts[0], parts[0].Substring(0, Math.Min(14, parts[0].Length)), parts[1],
							sscc: parts.Length > 2 ? parts[2] : null);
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
