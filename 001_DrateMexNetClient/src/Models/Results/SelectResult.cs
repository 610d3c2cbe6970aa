/*
 * Opens Explorer with the file selected and raises Completed, carrying any exception from starting
 * Explorer as the error.
 */
using System;
using System.Diagnostics;
using Caliburn.Micro;

namespace DrateMex.Net.Client.Models.Results
{
	// Shows a file in the file manager, selected in its folder.
	public class SelectResult : IResult
	{
		public string Filename;

		public SelectResult(string filename)
		{
			Filename = filename;
		}

		public void Execute(ActionExecutionContext context)
		{
			var args = new ResultCompletionEventArgs();
			try {
				// The quotes keep a path with spaces as one argument to /select.
				Process.Start("explorer.exe", $"/select,\"{Filename}\"");
			}
			catch (Exception e) {
				args.Error = e;
			}
			// Raised after a failure too, so a waiting coroutine is not left hanging.
			Completed?.Invoke(this, args);
		}

		public event EventHandler<ResultCompletionEventArgs> Completed;
	}
}
