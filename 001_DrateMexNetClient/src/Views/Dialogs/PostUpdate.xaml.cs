/*
 * Only builds the XAML-defined layout; no other code-behind behavior.
 */
namespace DrateMex.Net.Client.Views.Dialogs {
	public partial class PostUpdate {
		public PostUpdate()
		{
			InitializeComponent();
		}
	}
}
