using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Tools.Helpers
{
	public static class ExceptionHelper
	{
		// The exception and all its inner exceptions, those of an AggregateException included.
		public static IEnumerable<Exception> Chain(this Exception exception)
		{
			if (exception == null)
				yield break;
			yield return exception;
			var inner = exception is AggregateException aggregate
				? aggregate.InnerExceptions
				: (IEnumerable<Exception>)new[] { exception.InnerException };
			foreach (var item in inner.SelectMany(Chain))
				yield return item;
		}

		// Errors by which the database reports damaged table or database files: MySQL tables marked
		// as crashed or with a broken key file (1034, 1194, 1195; errno 126, 127, 145 inside 1016),
		// and a malformed SQLite file.
		private static readonly string[] corruptionMarkers = {
			"marked as crashed",
			"Incorrect key file",
			"errno: 126",
			"errno: 127",
			"errno: 145",
			"database disk image is malformed",
			"is not a database",
		};

		public static bool IsDbFilesCorrupted(this Exception exception)
		{
			return exception.Chain().Any(x => x.Message != null
				&& corruptionMarkers.Any(m => x.Message.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0));
		}
	}
}
