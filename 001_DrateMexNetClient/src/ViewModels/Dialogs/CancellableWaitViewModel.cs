namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The wait dialog of a request the user may stop: Cancel cancels the token the request was started with.
	/// </summary>
	public class CancellableWaitViewModel : WaitViewModel
	{
		public CancellableWaitViewModel()
			: base("Выполняется запрос, для отмены нажмите \"Отмена\"")
		{
		}
	}
}
