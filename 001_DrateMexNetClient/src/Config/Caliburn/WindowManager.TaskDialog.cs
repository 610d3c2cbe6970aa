using Ookii.Dialogs.Wpf;

namespace DrateMex.Net.Client.Config.Caliburn
{
	public partial class WindowManager
	{
		// Shows a task dialog over the active window; answers the button chosen, null when closed.
		public virtual TaskDialogButton ShowDialog(TaskDialog dialog)
		{
			return PlatformProvider.UiThread.Run(() => dialog.ShowDialog(InferOwnerOf(null)));
		}
	}
}
