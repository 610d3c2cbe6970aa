using System;
using System.Diagnostics;
using Caliburn.Micro;

namespace DrateMex.Net.Client.Models.Results
{
	// Opens a file (or a URL) with the program the system has for it.
	public class OpenResult : IResult
	{
		public string Filename;

		public OpenResult(string filename)
		{
			Filename = filename;
		}

		public void Execute(ActionExecutionContext context)
		{
			var args = new ResultCompletionEventArgs();
			try {
				Process.Start(new ProcessStartInfo(Filename) { UseShellExecute = true });
			}
			catch (Exception e) {
				args.Error = e;
			}
			Completed?.Invoke(this, args);
		}

		public event EventHandler<ResultCompletionEventArgs> Completed;
	}
}
