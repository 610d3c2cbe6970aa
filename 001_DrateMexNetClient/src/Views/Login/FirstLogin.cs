/*
 * Drives the first sign-in. OK validates the phone-style name, authenticates, updates the local
 * Login and runs AuthBase's phone confirmation when the server asks for it. Reset goes instead
 * through the Reset and ConfirmReset dialogs. Both paths end in GetAppCopies, and the screen
 * closes only when it returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;
using DialogResult = DrateMex.Net.Client.Models.Results.DialogResult;

namespace DrateMex.Net.Client.Views.Login
{
	public class FirstLogin : AuthBase
	{
		public FirstLogin()
		{
			// This is the same hint text the view shows in gray; CheckingForPhoneNumber accepts
			// it, and OK ends silently on it.
			Name.Value = "+79001234567";

			Name.Changed().Subscribe(_ => {
				if (!CheckingForPhoneNumber(Name.Value))
					MessageBox.Show("Имя пользователя указано некорректно");
			});
		}

		public NotifyValue<string> Name { get; set; }
		public NotifyValue<string> Password { get; set; }
		public NotifyValue<bool> IsShowPassword { get; set; }

		public async Task OK()
		{
			if (Name.Value.Length < 3 || !CheckingForPhoneNumber(Name.Value))
			{
				MessageBox.Show("Имя пользователя указано некорректно");
				return;
			}

			if (Name.Value == "+79001234567")
				return;

			try {
				IsAsyncOperationInProgress.Level++;
				using (var client = await GetHttpClient()) {
					LoginAttrs = await HttpHelper.PostApi<Contract.UserAttr>(client, "Identity/Auth",
						new { Name = Name.Value, Password = Password.Value }, CloseCancellation.Token);
					// The typed password is attached so GetAppCopies can build Basic credentials
					// when no stored Login exists.
					LoginAttrs.Password = Password.Value;

					var login = await Session(s => {
						var l = s.Get<Models.Login>(LoginAttrs.Id);
						l?.UpdateFromAttr(LoginAttrs);
						return l;
					});

					// Set before confirmation; SpecifyPhoneNumber resets it to true on cancel, and
					// its false result leaves the screen open.
					WasCancelled = false;

					if (LoginAttrs.PhoneConfirmationRequired //требуется подтверждение
						&& !await SpecifyPhoneNumber(LoginAttrs.Id))
						return;
					// The confirmation's answer replaced LoginAttrs and carries no password.
					LoginAttrs.Password = Password.Value;

					if (await GetAppCopies(login, LoginAttrs))
						TryClose();
				}
			}
			catch (Exception e) {
				Manager.TryWarn(e, "Не удалось выполнить операцию, попробуйте повторить операцию позднее");
			}
			finally {
				IsAsyncOperationInProgress.Level--;
			}
		}

		public async Task<bool> GetAppCopies(Models.Login? login, Contract.UserAttr userAttr)
		{
			using var client = await GetHttpClient(login);
			// Basic credentials from Identity and Password are added only when neither the passed
			// login nor the screen's Login exists.
			if (login == null && Login == null) {
				var cred = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(userAttr.Identity + ":" + userAttr.Password)));
				client.DefaultRequestHeaders.Authorization = cred;
			}

			// The header is replaced rather than added, so it carries only userAttr's home app id.
			if (client.DefaultRequestHeaders.Contains("App-Id"))
				client.DefaultRequestHeaders.Remove("App-Id");
			client.DefaultRequestHeaders.Add("App-Id", userAttr.HomeAppId.ToString());

			var appIds = await HttpHelper.PostApi<List<AppItem>>(client, "User/SearchAppIds", string.Empty, CloseCancellation.Token);
			// A single copy is taken directly, while several copies open a chooser where
			// cancelling returns false. An empty or null list saves nothing and still returns
			// true.
			var newAppId = appIds?.FirstOrDefault();
			if (appIds?.Count > 1) {
				var dialog = new SelectProgramCopy(appIds, userAttr.Identity);
				await ExecuteAsync(new DialogResult(dialog));
				if (dialog.WasCancelled)
					return false;
				newAppId = dialog.CurrentItem;
			}

			if (newAppId != null) {
				var app = new Models.App {
					Id = newAppId.AppId,
					Name = newAppId.AppName
				};
				await Session(s => s.SaveOrUpdate(app));

			}

			return true;
		}

		public async Task Reset()
		{
			try {
				IsAsyncOperationInProgress.Level++;

				var reset = new Reset();
				await ExecuteAsync(new DialogResult(reset));
				var confim = new ConfirmReset(reset.Name);
				await ExecuteAsync(new DialogResult(confim));
				LoginAttrs = confim.UserAttrs;
				Password.Value = confim.UserAttrs.Password;

				WasCancelled = false;
				// The user goes on to the copy of the program, as after a sign-in.
				if (await GetAppCopies(null, LoginAttrs))
					TryClose();
			}
			catch (OperationCanceledException) {
			}
			catch (Exception e) {
				Manager.TryWarn(e, "Не удалось выполнить операцию, попробуйте повторить операцию позднее");
			}
			finally {
				IsAsyncOperationInProgress.Level--;
			}
		}

		private bool CheckingForPhoneNumber(string name)
		{
			var result = false;

			// An empty name, a lone "+" and the hint value pass, so typing can start without
			// warnings.
			if (name.Length == 0 || name.Length == 1 & name == "+" || name == "+79001234567")
				return true;

			// The part after a leading "+", or the whole name otherwise, must parse as a double;
			// "+7900" gives "7900", which parses, so result stays false.
			if (name.Length > 1 & name.Substring(0, 1) == "+")
				result = !double.TryParse(name.Substring(1), out _);
			if (name.Length > 0 & name.Substring(0, 1) != "+")
				result = !double.TryParse(name, out _);

			// Length caps: at most 12 characters with a leading "+" and 11 without.
			if (result || name.Length > 12 || name.Substring(0, 1) != "+" && name.Length > 11)
				return false;

			return true;
		}
	}
}
