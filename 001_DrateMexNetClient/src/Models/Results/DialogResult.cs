using System;
using System.Collections.Generic;
using System.Windows;
using Caliburn.Micro;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Client.Models.Results
{
	// Shows a screen as a modal dialog. A screen that is ICancelable and reports WasCancelled when the
	// dialog closes cancels the result: a coroutine stops there, an awaited ExecuteAsync throws
	// OperationCanceledException.
	public class DialogResult : IResult
	{
		public object Model;
		public bool FullScreen;
		public bool Resizable;
		// Width of the dialog as a share of the screen's work area; 0 leaves the width to the content.
		public double WidthFactor;
		public WindowManager Manager;

		public DialogResult(object model, bool fullScreen = false, bool resizable = false)
		{
			Model = model;
			FullScreen = fullScreen;
			Resizable = resizable;
		}

		public void Execute(ActionExecutionContext context)
		{
			var manager = Manager ?? (WindowManager)IoC.Get<IWindowManager>();
			var settings = new Dictionary<string, object> {
				{ "ResizeMode", Resizable || FullScreen ? ResizeMode.CanResize : ResizeMode.NoResize },
				{ "ShowInTaskbar", false }
			};
			if (FullScreen) {
				settings.Add("SizeToContent", SizeToContent.Manual);
				settings.Add("WindowState", WindowState.Maximized);
			}
			else if (WidthFactor > 0) {
				settings.Add("SizeToContent", SizeToContent.Height);
				settings.Add("Width", SystemParameters.WorkArea.Width * WidthFactor);
			}
			manager.ShowDialog(Model, null, settings);
			Completed?.Invoke(this, new ResultCompletionEventArgs {
				WasCancelled = (Model as ICancelable)?.WasCancelled ?? false
			});
		}

		public event EventHandler<ResultCompletionEventArgs> Completed;
	}
}
