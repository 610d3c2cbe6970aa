using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Edits the signers of a requirement waybill on a copy; OK writes them back into the caller's object.
	/// </summary>
	public class RequirementWaybill : SlimScreen, ICancelable
	{
		private readonly RequirementWaybillName target;

		public RequirementWaybill(RequirementWaybillName target)
		{
			DisplayName = "Требование-накладная";
			WasCancelled = true;
			this.target = target;
			requirementWaybillName = target.Clone();
		}

		public bool WasCancelled { get; private set; }
		// Named as the view's boxes (requirementWaybillName_DemandPos...) bind to it.
		public RequirementWaybillName requirementWaybillName { get; }

		public void OK()
		{
			var value = requirementWaybillName;
			target.DemandPos = value.DemandPos;
			target.DemandFio = value.DemandFio;
			target.ReceiptPos = value.ReceiptPos;
			target.ReceiptFio = value.ReceiptFio;
			target.ResolPos = value.ResolPos;
			target.ResolFio = value.ResolFio;
			target.RemisPos = value.RemisPos;
			target.RemisFio = value.RemisFio;
			target.ExecutorPos = value.ExecutorPos;
			target.ExecutorFio = value.ExecutorFio;
			WasCancelled = false;
			TryClose();
		}

		public void Close()
		{
			TryClose();
		}
	}
}
