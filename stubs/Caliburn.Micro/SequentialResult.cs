// Stand-in for Caliburn.Micro 1.x (not served by NuGet): only the members DrateMex.Net calls.
using System;
using System.Collections.Generic;

namespace Caliburn.Micro
{
	/// <summary>
	/// A coroutine run as one result: it completes when the coroutine ends, with its error or cancellation.
	/// </summary>
	public class SequentialResult : IResult
	{
		private readonly IEnumerator<IResult> enumerator;

		public SequentialResult(IEnumerator<IResult> enumerator)
		{
			this.enumerator = enumerator;
		}

		public event EventHandler<ResultCompletionEventArgs> Completed;

		public void Execute(ActionExecutionContext context)
		{
			Coroutine.BeginExecute(enumerator, context, (s, e) => Completed?.Invoke(this, e));
		}
	}

	public static class ResultExtensions
	{
		public static IResult AsResult(this IEnumerable<IResult> results)
		{
			return new SequentialResult(results.GetEnumerator());
		}
	}
}
