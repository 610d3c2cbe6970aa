using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NHibernate;

namespace DrateMex.Net.Client.Config.NHibernate
{
	/// <summary>
	/// Runs database work: each call takes a cold task, starts it where the database work runs and
	/// returns it.
	/// </summary>
	public interface IDbScheduler
	{
		ISessionFactory Factory { get; }
		Task Query(Task cold);
		Task<T> Query<T>(Task<T> cold);
	}

	/// <summary>
	/// Runs every database task, one at a time in the order queued, on one dedicated background
	/// thread, so a connection is never used by two threads at once. A task started from a task
	/// already on that thread runs inline, so waiting on it there cannot deadlock.
	/// </summary>
	public class DbScheduler : TaskScheduler, IDbScheduler
	{
		private readonly BlockingCollection<Task> tasks = new BlockingCollection<Task>();
		private readonly Thread thread;

		public DbScheduler(ISessionFactory factory)
		{
			Factory = factory;
			thread = new Thread(Run) {
				IsBackground = true,
				Name = "Db"
			};
			thread.Start();
		}

		public ISessionFactory Factory { get; }

		public override int MaximumConcurrencyLevel => 1;

		public Task Query(Task cold)
		{
			cold.Start(this);
			return cold;
		}

		public Task<T> Query<T>(Task<T> cold)
		{
			cold.Start(this);
			return cold;
		}

		private void Run()
		{
			foreach (var task in tasks.GetConsumingEnumerable())
				TryExecuteTask(task);
		}

		protected override void QueueTask(Task task)
		{
			tasks.Add(task);
		}

		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			// Only the scheduler's own thread may run a task out of turn; a task already queued
			// stays in the queue and is skipped there once it has run.
			return Thread.CurrentThread == thread && TryExecuteTask(task);
		}

		protected override IEnumerable<Task> GetScheduledTasks()
		{
			return tasks.ToArray();
		}
	}
}
