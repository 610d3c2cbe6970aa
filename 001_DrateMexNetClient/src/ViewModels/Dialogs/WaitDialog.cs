using System.Reactive.Concurrency;
using System.Threading;
using Caliburn.Micro;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The non-modal "please wait" window of a long exchange: shown from Show until Close, hidden
	/// while Enabled is false (a question or an error is on screen, or nothing may show yet) and
	/// shown again when it turns true. Cancel cancels the operation's token.
	/// </summary>
	public class WaitDialog : Screen
	{
		private readonly WindowManager manager;
		private readonly IScheduler scheduler;
		private CancellationTokenSource cancellation;
		private bool requested;
		private bool enabled = true;
		private bool shown;
		private string text;
		private string description;
		private bool canCancel;

		public WaitDialog(WindowManager manager, IScheduler scheduler)
		{
			this.manager = manager;
			this.scheduler = scheduler;
			DisplayName = "Пожалуйста, подождите";
		}

		public string Text
		{
			get => text;
			set {
				text = value;
				NotifyOfPropertyChange(nameof(Text));
			}
		}

		public string Description
		{
			get => description;
			set {
				description = value;
				NotifyOfPropertyChange(nameof(Description));
			}
		}

		public bool CanCancel
		{
			get => canCancel;
			private set {
				canCancel = value;
				NotifyOfPropertyChange(nameof(CanCancel));
			}
		}

		public bool Enabled
		{
			get => enabled;
			set {
				enabled = value;
				Update();
			}
		}

		public void Show(CancellationTokenSource cancellation, bool canCancel)
		{
			this.cancellation = cancellation;
			CanCancel = canCancel && cancellation != null;
			requested = true;
			Update();
		}

		public void Close()
		{
			requested = false;
			Update();
		}

		public void Cancel()
		{
			if (CanCancel)
				cancellation?.Cancel();
		}

		private void Update()
		{
			scheduler.Schedule(() => {
				var visible = requested && enabled;
				if (visible && !shown) {
					shown = true;
					manager.ShowWindow(this);
				}
				else if (!visible && shown) {
					shown = false;
					TryClose();
				}
			});
		}
	}
}
