/*
 * Lets the user pick one of the enabled logins stored in the local NHibernate database and sign in
 * with a password, or reset that password through the server. Load fills Logins and, when only one
 * exists, preselects it. OK first checks the password against the locally stored hash and, if
 * there is no hash or it does not match, asks the server's "Identity/Auth" endpoint and copies the
 * returned attributes onto the local record. Reset posts the identity to "Identity/Reset", shows a
 * ConfirmReset dialog and saves the attributes it returns. Both close the dialog with WasCancelled
 * set to false on success.
 */
namespace DrateMex.Net.Client.Views.Login
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Reactive.Linq;
    using System.Threading.Tasks;
    using Common.Tools;
    using Caliburn.Micro;
    using Helpers;
    using Models;
    using NHibernate.Linq;
    using Contract;

    public class AuthEmployee : AuthBase
    {
        public NotifyValue<Login[]> Logins { get; set; }
        public NotifyValue<Login> CurrentLogin { get; set; }
        public NotifyValue<string> Password { get; set; }
        public NotifyValue<bool> ShowPassword { get; set; }

        public AuthEmployee()
        {
        }

        public override async Task Load()
        {
            // Only logins not marked Disabled are loaded. Their permissions are fetched in the
            // same query, and they are sorted by name.
            Logins.Value = await Query(s => s.Query<Login>()
                    .Fetch(x => x.Permissions)
                    .Where(x => !x.Disabled)
                    .OrderBy(x => x.Name)
                    .ToArray());
            // With zero or several logins, CurrentLogin is left as it was, so the user must pick
            // one.
            if (Logins.Value.Length == 1) {
                CurrentLogin.Value = Logins.Value[0];
            }
        }

        public async Task Reset()
        {
            // Paired with the decrement in finally, so the busy level stays balanced even when the
            // request or dialog throws.
            IsAsyncOperationInProgress.Level++;
            try {
                if (CurrentLogin.Value == null) {
                    throw new EndUserException("Выберете пользователя");
                }

                using (var client = await GetHttpClient()) {
                    await HttpHelper.PostApi(client, "Identity/Reset", CurrentLogin.Value.Identity, CloseCancellation.Token);
                }

                var confim = new ConfirmReset(CurrentLogin.Value.Identity);
                await ExecuteAsync(new Models.Results.DialogResult(confim));
                // The attributes from the dialog are built into a new Login object. The stored
                // record is changed separately below, by loading it by Id.
                CurrentLogin.Value = new Login(confim.UserAttrs);
                Password.Value = confim.UserAttrs.Password;

                await Session(s => {
                    var login = s.Load<Login>(CurrentLogin.Value.Id);
                    login.UpdateFromAttr(confim.UserAttrs);
                });

                WasCancelled = false;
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
        
        public async Task OK()
        {
            try {
                if (CurrentLogin.Value == null) {
                    throw new EndUserException("Выберете пользователя");
                }

                if (String.IsNullOrEmpty(Password.Value)) {
                    throw new EndUserException("Укажите пароль");
                }

                // A login without a stored hash counts as a bad password, so it always goes
                // through the server check.
                var badPassword = CurrentLogin.Value.PasswordHash == null
                    || !PasswordStorage.VerifyPassword(Password.Value, CurrentLogin.Value.PasswordHash);

                if (badPassword) {
                    // Any server failure is only logged, which leaves badPassword true and ends
                    // with the wrong-password error.
                    using (TryLockUI2()) {
                        try {
                            using (var client = await GetHttpClient()) {
                                LoginAttrs = await HttpHelper.PostApi<UserAttr>(client, "Identity/Auth",
                                    new {CurrentLogin.Value.Identity, Password.Value},
                                    CloseCancellation.Token);
                                await Session(s => {
                                    // Get yields null when the server's Id has no local row; the
                                    // update is skipped in that case.
                                    var login = s.Get<Login>(LoginAttrs.Id);
                                    if (login != null) {
                                        login.UpdateFromAttr(LoginAttrs);
                                    }
                                });
                                // A successful server check overrides the local mismatch.
                                badPassword = false;
                            }
                        }
                        catch (Exception e) {
                            Log.Warn("Не удалось выполнить проверку пароля", e);
                        }
                    }
                }

                if (badPassword) {
                    throw new EndUserException("Неверный пароль");
                }

                CurrentLogin.Value.UpdatePassword(Password.Value);
                WasCancelled = false;
                // When SpecifyPhoneNumber returns false, the method returns before TryClose, so
                // the dialog stays open.
                if (CurrentLogin.Value.PhoneConfirmationRequired) {
                    if (!await SpecifyPhoneNumber(CurrentLogin.Value.Id)) {
                        return;
                    }
                }
            }
            catch (Exception e) {
                // Validation errors thrown above land here too. The dialog stays open so the user
                // can retry.
                Manager.TryWarn(e, "Не удалось выполнить операцию, попробуйте повторить операцию позднее");
                return;
            }

            TryClose();
        }
    }
}
