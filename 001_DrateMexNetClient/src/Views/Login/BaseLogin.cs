/*
 * Base for single-step dialogs. OK marks the screen busy, opens an HTTP client and hands it to the
 * subclass's OkAction. The dialog closes as confirmed only if that call finishes without an
 * exception; a failure shows a warning and leaves the dialog open.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;

namespace DrateMex.Net.Client.Views.Login
{
	public abstract class BaseLogin : SlimScreen, ICancelable
	{
		public bool WasCancelled { get; set; }

		public BaseLogin()
		{
			WasCancelled = true;
		}

		public async Task OK()
		{
			try {
				IsAsyncOperationInProgress.Level++;
				using (var client = await GetHttpClient()) {
					await OkAction(client);
					Confirm();
				}
			}
			catch (Exception e) {
				Manager.TryWarn(e, "Не удалось выполнить операцию, попробуйте повторить операцию позднее");
			}
			finally {
				// Decrementing in finally keeps the busy level balanced even when OkAction throws.
				IsAsyncOperationInProgress.Level--;
			}
		}

		protected void Confirm()
		{
			WasCancelled = false;
			TryClose();
		}

		public abstract Task OkAction(HttpClient client);
	}
}
