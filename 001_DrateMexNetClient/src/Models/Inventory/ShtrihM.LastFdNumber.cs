/*
 * Returns the document number a freshly created COM object reports after its FNGetStatus call
 * passes CheckErrorCode, and disconnects the object either way.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Orders;
using DrateMex.Net.Client.ViewModels.Parts;
using Common.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		public uint GetLastFdNumber()
		{
			dynamic comObject = Create();
			try {
				// DocumentNumber is read only after this status call, so an error code stops the
				// method before any number is returned.
				CheckErrorCode(comObject, comObject.FNGetStatus());
				var lastDocNumber = (uint)comObject.DocumentNumber;
				return lastDocNumber;
			}
			finally {
				// Runs even when CheckErrorCode or the cast throws.
				comObject.Disconnect();
			}
		}
	}
}
