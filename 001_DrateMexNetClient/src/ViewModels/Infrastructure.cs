/*
 * Holds shared state for view models: each pending download pairs a Loadable with its own
 * cancellation source, which disposal cancels, and a separate holder keeps observable flags and a
 * progress text for a blocking operation.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.ViewModels
{
	public class PendingDownloadItem : IDisposable
	{
		public Loadable Loadable;
		public CancellationToken Token;
		public CancellationTokenSource Cancellation;

		public PendingDownloadItem(Loadable loadable)
		{
			Loadable = loadable;
			Cancellation = new CancellationTokenSource();
			// Token is read once here, so it stays tied to this Cancellation source.
			Token = Cancellation.Token;
		}

		public void Dispose()
		{
			// Loadable.RequstCancellation is disposed before Cancellation is cancelled.
			Loadable.RequstCancellation.Dispose();
			Cancellation.Cancel();
		}
	}

	public class BlockingOperationInfo
	{
		public NotifyValue<bool> IsBlockingOperationInProgress { get; set; } = new NotifyValue<bool>();
		/// <summary>
		/// This has no initializer, so it stays null until assigned.
		/// </summary>
		public CancellationTokenSource CancelBlockingOperation { get; set; }

		public NotifyValue<string> BlockOperationProgress { get; } = new NotifyValue<string>();

		public NotifyValue<bool> IsCancelableBlockingOperation { get; set; } = new NotifyValue<bool>();
	}
}
