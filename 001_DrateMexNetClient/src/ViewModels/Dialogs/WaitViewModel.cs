using System.Threading;
using Caliburn.Micro;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The modal "please wait" of a long operation (TaskResult): shows the text, offers Cancel and
	/// closes itself when the operation completes.
	/// </summary>
	public class WaitViewModel : Screen
	{
		public WaitViewModel()
			: this("Пожалуйста, подождите")
		{
		}

		public WaitViewModel(string text)
		{
			Text = text;
			DisplayName = text;
		}

		public string Text { get; set; }
		public string GenericErrorMessage { get; set; } = "Не удалось выполнить операцию, попробуйте повторить операцию позднее";
		public CancellationTokenSource Cancellation { get; } = new CancellationTokenSource();
		public bool IsCompleted { get; private set; }

		public void Cancel()
		{
			Cancellation.Cancel();
		}

		public void Complete()
		{
			IsCompleted = true;
			TryClose();
		}

		// The operation may end before the dialog is shown; then it closes at once.
		protected override void OnViewLoaded(object view)
		{
			base.OnViewLoaded(view);
			if (IsCompleted)
				TryClose();
		}
	}
}
