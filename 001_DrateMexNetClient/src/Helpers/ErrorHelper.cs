using System;
using System.Linq;
using System.Reflection;

namespace DrateMex.Net.Client.Helpers
{
	public static class ErrorHelper
	{
		// The text to show the user for an error, or null when the error is not meant for the user
		// (the caller then shows its own text). Looks through the wrappers of tasks and reflection.
		public static string TranslateException(Exception e)
		{
			return Unwrap(e).OfType<EndUserException>().Select(x => x.Message).FirstOrDefault();
		}

		// True when the error only says that the operation was cancelled.
		public static bool IsCancellation(Exception e)
		{
			var errors = Unwrap(e).ToArray();
			return errors.Length > 0 && errors.All(x => x is OperationCanceledException);
		}

		private static Exception[] Unwrap(Exception e)
		{
			if (e is AggregateException aggregate)
				return aggregate.Flatten().InnerExceptions.SelectMany(Unwrap).ToArray();
			if (e is TargetInvocationException && e.InnerException != null)
				return Unwrap(e.InnerException);
			return e == null ? new Exception[0] : new[] { e };
		}
	}
}
