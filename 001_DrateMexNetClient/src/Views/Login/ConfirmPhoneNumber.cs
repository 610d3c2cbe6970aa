/*
 * Sends the entered phone number and SMS code to the confirmation endpoint and keeps the returned
 * user attributes in UserAttrs, where the caller reads them after the dialog closes.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Login
{
	public class ConfirmPhoneNumber : BaseLogin
	{
		public ConfirmPhoneNumber(uint loginId, string name)
		{
			Name = name;
			LoginId = loginId;
			WasCancelled = true;
		}

		public string Name { get; set; }
		public uint LoginId { get; set; }
		public NotifyValue<string> Code { get; set; }

		public Contract.UserAttr? UserAttrs { get; set;  }

		public override async Task OkAction(HttpClient client)
		{
			// The number goes out twice, once as Name and once as Number.
			var query = new { LoginId, Name, Number = Name, Code = Code.Value };
			UserAttrs = await HttpHelper.PostApi<Contract.UserAttr>(client, "Identity/ConfirmPhoneNumber",
				query, CloseCancellation.Token);
		}
	}
}
