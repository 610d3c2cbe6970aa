/*
 * Shows a text as a message box step of a coroutine. A Warning image goes to the window manager's
 * Warning and any other image to Notify, after which Completed is raised with neither an error nor
 * a cancellation.
 */
using System;
using System.Windows;
using Caliburn.Micro;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Client.Models.Results
{
	// A message box as a step of a coroutine.
	public class MessageResult : IResult
	{
		public string Text;
		public MessageBoxImage Image;
		public WindowManager Manager;

		public MessageResult(string text, MessageBoxImage image = MessageBoxImage.Information)
		{
			Text = text;
			Image = image;
		}

		public static MessageResult Warn(string text)
		{
			return new MessageResult(text, MessageBoxImage.Warning);
		}

		public void Execute(ActionExecutionContext context)
		{
			// A Manager that has been set takes the place of the one from IoC.
			var manager = Manager ?? (WindowManager)IoC.Get<IWindowManager>();
			if (Image == MessageBoxImage.Warning)
				manager.Warning(Text);
			else
				manager.Notify(Text);
			Completed?.Invoke(this, new ResultCompletionEventArgs());
		}

		public event EventHandler<ResultCompletionEventArgs> Completed;
	}
}
