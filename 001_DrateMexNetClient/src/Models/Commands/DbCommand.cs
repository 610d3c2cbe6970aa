using System;
using System.Linq;
using System.Reactive.Subjects;
using NHibernate;

namespace DrateMex.Net.Client.Models.Commands
{
	/// <summary>
	/// A command that works on the local database only; long jobs go through ProcessBatch and report Progress.
	/// </summary>
	public abstract class DbCommand : BaseCommand
	{
		// Rows per session in ProcessBatch: the session cache stays small however many rows there are.
		public int BatchSize { get; set; } = 100;

		public Subject<Progress> Progress { get; } = new Subject<Progress>();

		public abstract void Execute();

		protected override void Run()
		{
			Execute();
		}

		// Each batch of ids runs in its own session and transaction; a cancelled command starts no more batches.
		public void ProcessBatch<T>(T[] ids, Action<ISession, T[]> body)
		{
			for (var i = 0; i < ids.Length; i += BatchSize) {
				Token.ThrowIfCancellationRequested();
				var batch = ids.Skip(i).Take(BatchSize).ToArray();
				using (var session = AppBootstrapper.NHibernate.Factory.OpenSession())
				using (var transaction = session.BeginTransaction()) {
					body(session, batch);
					transaction.Commit();
				}
			}
		}
	}

	// The state of a long command: stage "k of n".
	public class Progress
	{
		public Progress(string stage, int current, int total)
		{
			Stage = stage;
			Current = current;
			Total = total;
		}

		public string Stage { get; }
		public int Current { get; }
		public int Total { get; }

		public override string ToString()
		{
			return $"{Stage} {Current} из {Total}";
		}
	}
}
