/*
 * Dialog that asks for a phone number and has the server send an SMS code for the given login. It
 * closes with WasCancelled false only after the request succeeds; a failure shows a warning and
 * keeps it open.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Login
{
	public class PhoneNumber : SlimScreen, ICancelable
	{
		public PhoneNumber(uint loginId)
		{
			WasCancelled = true;
			LoginId = loginId;
		}

		public bool WasCancelled { get; set; }

		public NotifyValue<string> Name { get; set; }

		public uint LoginId { get; set; }

		public async Task OK()
		{
			try {
				IsAsyncOperationInProgress.Level++;
				using var client = await GetHttpClient();
				await HttpHelper.PostApi(client, "Identity/SendSmsCode", new { LoginId, Name = Name.Value }, CloseCancellation.Token);
				// Once the code has been sent, AuthBase goes on to ConfirmPhoneNumber using the
				// number entered here.
				WasCancelled = false;

				TryClose();
			}
			catch (Exception e) {
				Manager.TryWarn(e, "Не удалось выполнить операцию, попробуйте повторить операцию позднее");
			}
			finally {
				IsAsyncOperationInProgress.Level--;
			}
		}
	}
}
