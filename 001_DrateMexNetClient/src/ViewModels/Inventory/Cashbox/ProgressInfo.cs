using System.Threading;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	/// <summary>
	/// A step reported by the cash register while it prints a check: the message to show and,
	/// when CanCancelled, the source whose cancellation stops the step.
	/// </summary>
	public class ProgressInfo
	{
		public ProgressInfo(string text)
		{
			Text = text;
		}

		public string Text { get; }
		public bool CanCancelled { get; set; }
		public CancellationTokenSource CancellationTokenSource { get; set; }
	}
}
