/*
 * Supplies its own view by overriding GetView, wrapping the stored text in a new TextBlock on
 * every call.
 */
using System.Windows.Controls;
using Caliburn.Micro;
using System.Windows.Documents;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public class RawViewModel : ViewAware
	{
		private string text;

		public RawViewModel(string text)
		{
			this.text = text;
		}

		public override object GetView(object context = null)
		{
			return new TextBlock(new Run(text));
		}
	}
}
