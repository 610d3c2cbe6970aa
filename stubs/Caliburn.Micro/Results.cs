// Stand-in for Caliburn.Micro 1.x (not served by NuGet): only the members DrateMex.Net calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace Caliburn.Micro
{
	/// <summary>
	/// A step of a coroutine: it runs and reports through Completed.
	/// </summary>
	public interface IResult
	{
		void Execute(ActionExecutionContext context);
		event EventHandler<ResultCompletionEventArgs> Completed;
	}

	public class ResultCompletionEventArgs : EventArgs
	{
		public Exception Error;
		public bool WasCancelled;
	}

	/// <summary>
	/// Where an action or result runs: the element that raised it, its view and target.
	/// </summary>
	public class ActionExecutionContext
	{
		private object source;

		// Kept as an object, so that the context loads where WPF does not run.
		public FrameworkElement Source { get => (FrameworkElement)source; set => source = value; }
		public DependencyObject View { get; set; }
		public object Target { get; set; }
		public MethodInfo Method { get; set; }
		public ActionMessage Message { get; set; }
		public object EventArgs { get; set; }
	}

	/// <summary>
	/// Runs results one after another; stops at the first error or cancellation.
	/// </summary>
	public static class Coroutine
	{
		/// <summary>
		/// Raised when any coroutine ends, with its error or cancellation.
		/// </summary>
		public static event EventHandler<ResultCompletionEventArgs> Completed;

		public static void BeginExecute(IEnumerator<IResult> coroutine, ActionExecutionContext context = null, EventHandler<ResultCompletionEventArgs> callback = null)
		{
			context = context ?? new ActionExecutionContext();
			Next(coroutine, context, callback);
		}

		private static void Next(IEnumerator<IResult> coroutine, ActionExecutionContext context, EventHandler<ResultCompletionEventArgs> callback)
		{
			IResult result;
			try {
				if (!coroutine.MoveNext()) {
					Finish(coroutine, new ResultCompletionEventArgs(), callback);
					return;
				}
				result = coroutine.Current;
			}
			catch (Exception e) {
				Finish(coroutine, new ResultCompletionEventArgs { Error = e }, callback);
				return;
			}
			if (result == null) {
				Next(coroutine, context, callback);
				return;
			}
			EventHandler<ResultCompletionEventArgs> completed = null;
			completed = (s, e) => {
				result.Completed -= completed;
				if (e.Error != null || e.WasCancelled)
					Finish(coroutine, e, callback);
				else
					Next(coroutine, context, callback);
			};
			result.Completed += completed;
			try {
				result.Execute(context);
			}
			catch (Exception e) {
				result.Completed -= completed;
				Finish(coroutine, new ResultCompletionEventArgs { Error = e }, callback);
			}
		}

		private static void Finish(IEnumerator<IResult> coroutine, ResultCompletionEventArgs args, EventHandler<ResultCompletionEventArgs> callback)
		{
			coroutine.Dispose();
			callback?.Invoke(coroutine, args);
			Completed?.Invoke(coroutine, args);
		}
	}

	public static class TaskExtensions
	{
		/// <summary>
		/// Runs a result as a task: a failed result faults it, a cancelled one cancels it.
		/// </summary>
		public static Task ExecuteAsync(this IResult result, ActionExecutionContext context = null)
		{
			var source = new TaskCompletionSource<bool>();
			EventHandler<ResultCompletionEventArgs> completed = null;
			completed = (s, e) => {
				result.Completed -= completed;
				if (e.Error != null)
					source.TrySetException(e.Error);
				else if (e.WasCancelled)
					source.TrySetCanceled();
				else
					source.TrySetResult(true);
			};
			result.Completed += completed;
			try {
				result.Execute(context ?? new ActionExecutionContext());
			}
			catch (Exception e) {
				result.Completed -= completed;
				source.TrySetException(e);
			}
			return source.Task;
		}
	}
}
