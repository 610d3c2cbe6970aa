using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The wait dialog of a foreground sync (TaskResult): the stage of the exchange with its percent done
	/// (Progress.Current), the share of the whole exchange done (Progress.Total), the time spent, and Cancel.
	/// </summary>
	public class SyncViewModel : WaitViewModel
	{
		private static readonly string[] stages = { RemoteCommand.SendStage, RemoteCommand.ReceiveStage, RemoteCommand.ProcessStage };

		private readonly IScheduler scheduler;
		private readonly CompositeDisposable disposable = new CompositeDisposable();
		private readonly DateTime start = DateTime.Now;
		private Progress progress = new Progress(stages[0], 0, 0);

		public SyncViewModel(RemoteCommand command, IScheduler scheduler)
			: base("Синхронизация")
		{
			this.scheduler = scheduler;
			Text = "Выполняется обмен данными с сервером, пожалуйста, подождите";
			Time.Value = GetTime();
			disposable.Add(command.Progress
				.DistinctUntilChanged(x => x.ToString())
				.ObserveOn(scheduler)
				.Subscribe(Update));
		}

		// Current and Total are percents here, the values of the two progress bars.
		public Progress Progress
		{
			get => progress;
			private set {
				progress = value;
				NotifyOfPropertyChange(nameof(Progress));
			}
		}

		public NotifyValue<string> Time { get; } = new NotifyValue<string>();

		private void Update(Progress value)
		{
			var current = value.Total > 0 ? value.Current * 100 / value.Total : 0;
			var index = Array.IndexOf(stages, value.Stage);
			// A stage of another command keeps the share done; the share never goes back.
			var total = index < 0 ? Progress.Total : (index * 100 + current) / stages.Length;
			Progress = new Progress(value.Stage, current, Math.Max(total, Progress.Total));
		}

		private string GetTime()
		{
			return $"Прошло времени: {DateTime.Now - start:hh\\:mm\\:ss}";
		}

		protected override void OnActivate()
		{
			base.OnActivate();
			disposable.Add(Observable.Interval(TimeSpan.FromSeconds(1), scheduler).Subscribe(_ => Time.Value = GetTime()));
		}

		protected override void OnDeactivate(bool close)
		{
			if (close)
				disposable.Dispose();
			base.OnDeactivate(close);
		}
	}
}
