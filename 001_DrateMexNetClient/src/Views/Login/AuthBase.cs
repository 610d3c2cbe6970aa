/*
 * Runs the phone-confirmation step shared by the sign-in screens. A PhoneNumber dialog comes
 * first, then a ConfirmPhoneNumber dialog, and the returned attributes are stored in LoginAttrs
 * and copied onto the matching local Login record. WasCancelled starts true and becomes false only
 * when the whole chain completes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DialogResult = DrateMex.Net.Client.Models.Results.DialogResult;

namespace DrateMex.Net.Client.Views.Login
{
	public abstract class AuthBase : SlimScreen, ICancelable
	{
		public Contract.UserAttr LoginAttrs;

		public AuthBase()
		{
			WasCancelled = true;
		}

		public bool WasCancelled { get; set; }

		public async Task<bool> SpecifyPhoneNumber(uint LoginId)
		{
			try {
				var phone = new PhoneNumber(LoginId);
				await ExecuteAsync(new DialogResult(phone));
				var confim = new ConfirmPhoneNumber(LoginId, (string)phone.Name);
				await ExecuteAsync(new DialogResult(confim));
				LoginAttrs = confim.UserAttrs;

				// Only the local record with LoginAttrs.Id is updated; when none exists, nothing
				// is written.
				await Session(s => {
					var login = s.Get<Models.Login>(LoginAttrs.Id);
					if (login != null) {
						login.Identity = LoginAttrs.Identity;
						login.PhoneConfirmationRequired = LoginAttrs.PhoneConfirmationRequired;
						s.Update(login);
					}
				});

				if (!LoginAttrs.PhoneConfirmationRequired)
					Manager.ShowMessageBox("Спасибо за подтверждение своего номера телефона, в следующий раз, для входа в программу используйте указанный номер телефона и полученный ранее пароль",
						"Внимание", MessageBoxButton.OK, MessageBoxImage.Information);

				WasCancelled = false;
				return true;
			}
			catch (OperationCanceledException) {
				WasCancelled = true;
			}
			catch (Exception e) {
				Manager.TryWarn(e, "Не удалось выполнить операцию, попробуйте повторить операцию позднее");
			}
			// Cancellation and other failures both return false, but only cancellation sets
			// WasCancelled back to true.
			return false;
		}
	}
}
