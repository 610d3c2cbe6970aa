using System;
using System.Threading;
using System.Threading.Tasks;

namespace DrateMex.Net.Client.Helpers
{
	/// <summary>
	/// A manual reset event that can be awaited: stays set until Reset.
	/// </summary>
	public class ManualResetEventAsync
	{
		private readonly object sync = new object();
		private TaskCompletionSource<bool> source = NewSource();

		public ManualResetEventAsync(bool initialState = false)
		{
			if (initialState)
				source.TrySetResult(true);
		}

		public bool IsSet => source.Task.IsCompleted;

		public void Set()
		{
			lock (sync)
				source.TrySetResult(true);
		}

		public void Reset()
		{
			lock (sync) {
				if (source.Task.IsCompleted)
					source = NewSource();
			}
		}

		// True when the event was set, false when the timeout passed first.
		public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken token = default(CancellationToken))
		{
			Task task;
			lock (sync)
				task = source.Task;
			if (task.IsCompleted)
				return true;
			var done = await Task.WhenAny(task, Task.Delay(timeout, token));
			token.ThrowIfCancellationRequested();
			return done == task;
		}

		// Continuations run on the thread pool, not inside Set.
		private static TaskCompletionSource<bool> NewSource()
		{
			return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		}
	}
}
