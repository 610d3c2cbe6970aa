/*
 * Posts the account name and the entered reset code to Identity/Confirm. FirstLogin.Reset reads
 * the returned attributes, including the password it puts into the sign-in form.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Login
{
	public class ConfirmReset : BaseLogin
	{
		public ConfirmReset(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
		public NotifyValue<string> Code { get; set; }

		public Contract.UserAttr? UserAttrs { get; set;  }

		public override async Task OkAction(HttpClient client)
		{
			var query = new { Name, Code = Code.Value };
			UserAttrs = await HttpHelper.PostApi<Contract.UserAttr>(client, "Identity/Confirm", query, CloseCancellation.Token);
		}
	}
}
