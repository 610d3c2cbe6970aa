using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using DrateMex.Net.Client.Helpers;
using log4net;

namespace DrateMex.Net.Client.Config.Caliburn
{
	// Runs what a screen method returns (a task or Caliburn results) when it is called from code, as a
	// barcode handler does, the same way as when an action message calls it.
	public static class ViewModelHelper
	{
		private static ILog log = LogManager.GetLogger(typeof(ViewModelHelper));
		private static bool isSetUp;

		// Called once at start: actions that return a task get it awaited and its error shown, and the
		// errors of every coroutine get logged.
		public static void Setup()
		{
			if (isSetUp)
				return;
			isSetUp = true;
			ActionMessage.ProcessReturnValue = ProcessReturnValue;
			Coroutine.Completed += (s, e) => {
				if (e.Error != null)
					log.Error("Ошибка при выполнении действия", e.Error);
			};
		}

		public static void ProcessReturnValue(object value, ActionExecutionContext context)
		{
			if (value is Task task)
				task.ProcessResult(context);
			else if (value is IResult result)
				new[] { result }.ProcessResult(context);
			else if (value is IEnumerable<IResult> results)
				results.ProcessResult(context);
			else if (value is IEnumerator<IResult> enumerator)
				Coroutine.BeginExecute(enumerator, context);
		}

		// Awaits the task: a cancellation ends it quietly, an error is logged and shown.
		public static async void ProcessResult(this Task task, ActionExecutionContext context = null)
		{
			if (task == null)
				return;
			try {
				await task;
			}
			catch (Exception e) {
				if (ErrorHelper.IsCancellation(e))
					return;
				var manager = Manager();
				if (manager != null)
					manager.TryError(e, "Не удалось выполнить операцию");
				else
					log.Error("Не удалось выполнить операцию", e);
			}
		}

		public static void ProcessResult(this IEnumerable<IResult> results, ActionExecutionContext context = null)
		{
			if (results != null)
				Coroutine.BeginExecute(results.GetEnumerator(), context);
		}

		// Runs a Message.Attach text ("Method(params)", several joined by ';') against the element's
		// data context, as if the element had raised it.
		public static void InvokeDataContext(this FrameworkElement element, string text)
		{
			foreach (var action in Message.Parse(text))
				action.Item2.Invoke(element);
		}

		private static WindowManager Manager()
		{
			try {
				return IoC.Get<IWindowManager>() as WindowManager;
			}
			catch (InvalidOperationException) {
				return null;
			}
		}
	}
}
