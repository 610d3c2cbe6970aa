/*
 * Runs a task as a Caliburn result while a wait dialog is shown. The command constructors build
 * the task with ToTask, passing the dialog view model's cancellation token. The other constructors
 * take a ready task and, if no view model is given, create a default one. Execute sets up a
 * continuation, starts the task if it has not been started, shows the dialog and then raises
 * Completed.
 */
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Caliburn.Micro;
using log4net;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Client.Models.Results
{
    public class TaskResult : IResult
	{
		public static ILog log = LogManager.GetLogger(typeof(TaskResult));

		private WaitViewModel viewModel;

		public Task Task;
        public WindowManager Manager;
		public bool Notify = true;

		public TaskResult(Config.Config config, BaseCommand cmd, string text)
		{
			viewModel = new WaitViewModel(text);
			Task = cmd.ToTask(config, viewModel.Cancellation.Token);
		}

		public TaskResult(Config.Config config, BaseCommand cmd, WaitViewModel vm)
		{
			viewModel = vm;
			Task = cmd.ToTask(config, viewModel.Cancellation.Token);
		}

		public TaskResult(Task task, string text)
		{
			Task = task;
			viewModel = new WaitViewModel(text);
		}

		public TaskResult(Task task, WaitViewModel viewModel = null)
		{
			Task = task;
			this.viewModel = viewModel ?? new WaitViewModel();
		}

		public void Execute(ActionExecutionContext context)
		{
			var manager = Manager ?? (WindowManager)IoC.Get<IWindowManager>();
			// Without a SynchronizationContext, FromCurrentSynchronizationContext would throw, so
			// the continuation falls back to the current scheduler.
			var scheduler = (SynchronizationContext.Current != null)
				? TaskScheduler.FromCurrentSynchronizationContext()
				: TaskScheduler.Current;

			var args = new TaskArgs();
			Task.ContinueWith(t => {
				if (t.IsFaulted)
					args.Error = t.Exception;
				if (t.IsCanceled) {
					log.Warn($"Операция '{viewModel.DisplayName}' отменена пользователем");
					args.WasCancelled = t.IsCanceled;
				}
				// Complete runs for every outcome, whether the task succeeded, failed or was
				// cancelled, before any error is shown.
				viewModel.Complete();
				if (t.IsFaulted) {
					if(Notify)
						manager.TryError(t.Exception, viewModel.GenericErrorMessage);
					log.Warn($"Операция '{viewModel.DisplayName}' завершилась ошибкой", t.Exception);
				}
			}, scheduler);
			// A task created but not yet started is started here; starting a task that is already
			// running would throw, which is why the status is checked first.
			if (Task.Status == TaskStatus.Created)
				Task.Start(TaskScheduler.Default);
			manager.ShowFixedDialog(viewModel);
			Completed?.Invoke(this, args);
		}

		public event System.EventHandler<ResultCompletionEventArgs> Completed;
	}
}
