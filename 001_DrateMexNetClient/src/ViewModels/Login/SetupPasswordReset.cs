/*
 * View-models for the password-reset steps of the login flow, each sending its single input field
 * to the server through HttpHelper.PostApi when the user confirms. SetupPasswordReset sends the
 * entered Name to the address-update endpoint. SetupConfirm then sends the received Code. It keeps
 * the server's reply and copies it onto the locally stored login, so the confirmation step relies
 * on the server having accepted the earlier request.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using NHibernate;

namespace DrateMex.Net.Client.Views.Login
{
    public class SetupPasswordReset : BaseLogin
    {
        public SetupPasswordReset()
        {
            DisplayName = "Восстановление пароля";
            Help.Value = "Отсутствуют данные для восстановления пароля";
        }

        public NotifyValue<string> Help {get; set;}
        public NotifyValue<string> Name {get; set;}

        public override async Task OkAction(HttpClient client)
        {
            await HttpHelper.PostApi(client, "User/TryUpdateAddress", Name.Value, CloseCancellation.Token);
        }
    }

    public class SetupConfirm : BaseLogin
    {
        public SetupConfirm()
        {
            DisplayName = "Код подтверждения";
            Help.Value = "Мы отправили сообщение с кодом подтверждения.";
        }

        public NotifyValue<string> Help { get; set; }
        public NotifyValue<string> Code { get; set; }
        public UserAttr UpdatedLogin { get; set; }

        public override async Task OkAction(HttpClient client)
        {
            // The reply must arrive before the session work starts, because its Id selects which
            // stored Models.Login to update. UpdatedLogin also stays on the view-model after the
            // call, so callers can read the server's version of the login.
            UpdatedLogin = await HttpHelper.PostApi<UserAttr>(client, "User/ConfirmAddress", Code.Value, CloseCancellation.Token);
            await Session(s => {
                var user = s.Load<Models.Login>(UpdatedLogin.Id);
                user.UpdateFromAttr(UpdatedLogin);
            });
        }
    }
}
