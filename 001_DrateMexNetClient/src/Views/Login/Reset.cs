/*
 * Dialog that starts a password reset by posting the entered name. Success closes it with
 * WasCancelled false, so FirstLogin.Reset can open ConfirmReset with the same name; a failure
 * warns and keeps it open.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;

namespace DrateMex.Net.Client.Views.Login
{
	public class Reset : SlimScreen, ICancelable
	{
		public Reset()
		{
			WasCancelled = true;
		}

		public bool WasCancelled { get; set; }
		public NotifyValue<string> Name { get; set; }

		public async Task OK()
		{
			try {
				IsAsyncOperationInProgress.Level++;
				using var client = await GetHttpClient();
				// The name is sent as the bare request body, not wrapped in an object.
				await HttpHelper.PostApi(client, "Identity/Reset", Name.Value, CloseCancellation.Token);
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
