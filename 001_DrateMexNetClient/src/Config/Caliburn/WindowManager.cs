using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Input;
using DrateMex.Net.Client.Config.Caliburn.PlatformProvider;
using DrateMex.Net.Client.Helpers;
using log4net;

namespace DrateMex.Net.Client.Config.Caliburn
{
	// The program's window manager: Caliburn's windows and dialogs, plus the message boxes the screens
	// show, all through ShowMessageBox. No member names a WPF type in its signature where it can be overridden,
	// so that the window manager loads where WPF does not run (tests under Mono).
	public partial class WindowManager : global::Caliburn.Micro.WindowManager
	{
		private static ILog log = LogManager.GetLogger(typeof(WindowManager));

		// Put before the kind of each message box in its caption.
		public static string Caption = "DrateMex.Net";

		// Held as an object and made on first use, for the same reason.
		private object messageBoxClosed;

		// The answer of each message box once it is closed; screens take the focus back then.
		public IObservable<MessageBoxResult> MessageBoxClosed
			=> (Subject<MessageBoxResult>)(messageBoxClosed ?? (messageBoxClosed = new Subject<MessageBoxResult>()));

		// The models of the open dialogs, the last opened last: a scan goes to the one on top.
		public List<object> Dialogs { get; } = new List<object>();

		public override bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null)
		{
			Dialogs.Add(rootModel);
			try {
				return base.ShowDialog(rootModel, context, settings);
			}
			finally {
				Dialogs.Remove(rootModel);
			}
		}

		public void Warning(string text)
		{
			ShowMessageBox(text, Caption + ": Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		public void Error(string text)
		{
			ShowMessageBox(text, Caption + ": Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public void Notify(string text)
		{
			ShowMessageBox(text, Caption + ": Информация", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		public MessageBoxResult Question(string text, MessageBoxButton buttons)
		{
			return ShowMessageBox(text, Caption + ": Внимание", buttons, MessageBoxImage.Question);
		}

		// A failed operation: logs the error and warns the user, with the error's own text when it is
		// meant for the user, else with the message given. A cancelled operation shows nothing.
		public void TryWarn(Exception e, string message)
		{
			if (ErrorHelper.IsCancellation(e))
				return;
			log.Warn(message, e);
			Warning(ErrorHelper.TranslateException(e) ?? message);
		}

		// As TryWarn, as an error.
		public void TryError(Exception e, string message)
		{
			if (ErrorHelper.IsCancellation(e))
				return;
			log.Error(message, e);
			Error(ErrorHelper.TranslateException(e) ?? message);
		}

		public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
		{
			var result = UiThread.Run(() => {
				var owner = InferOwnerOf(null);
				return owner != null
					? MessageBox.Show(owner, text, caption, buttons, image)
					: MessageBox.Show(text, caption, buttons, image);
			});
			((Subject<MessageBoxResult>)MessageBoxClosed).OnNext(result);
			return result;
		}

		// A modal window that the user cannot close (no caption buttons, Alt+F4 ignored): the model
		// closes it, as the wait dialog does when its task ends.
		public virtual void ShowFixedDialog(object model)
		{
			var window = CreateWindow(model, true, null, new Dictionary<string, object> {
				{ "WindowStyle", WindowStyle.None },
				{ "ResizeMode", ResizeMode.NoResize },
				{ "ShowInTaskbar", false }
			});
			window.PreviewKeyDown += (s, e) => {
				if (e.Key == Key.System && e.SystemKey == Key.F4)
					e.Handled = true;
			};
			window.ShowDialog();
		}
	}
}
