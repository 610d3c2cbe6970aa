/*
 * Shows a dialog in which the user types a marking code by hand and confirms it with OK(). OK()
 * checks the text's format, then runs the optional caller-supplied check, and closes only when
 * both pass. WasCancelled tells the caller whether the value in Barcode was accepted.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public class EnterBarcodeManually : SlimScreen
    {
        /// <summary>
        /// Matches exactly 13 characters, each from the listed punctuation ranges, digits, Latin
        /// letters or underscore, with nothing before or after them.
        /// </summary>
        private static Regex sgtinPartReg = new Regex(@"^[!-&%-/0-9A-Z_a-z]{13}$");
        private bool isPossibleEnterFullSgtin;
        private Func<string, string> validateAction;

        public EnterBarcodeManually(Func<string, string> validateAction = null, bool isPossibleEnterFullSgtin = false)
        {
            // Starts as true so that closing the window any way other than a successful OK()
            // reports a cancel.
            WasCancelled = true;
            DisplayName = "МедСклад: КИЗ";
            this.validateAction = validateAction;
            this.isPossibleEnterFullSgtin = isPossibleEnterFullSgtin;
            Info = isPossibleEnterFullSgtin
                ? "Введите КИЗ из документов МедСклад или индивидуальный код упаковки (это не GTIN!). Индивидуальный код упаковки состоит из 13 символов. Обычно напечатан на упаковке рядом с квадратным изображением КИЗ, который Вы сканируете при работе с маркированным товаром"
                : "Введите индивидуальный код упаковки (это не GTIN!). Он состоит из 13 символов. Обычно напечатан на упаковке рядом с квадратным изображением КИЗ, который Вы сканируете при работе с маркированным товаром";
        }

        public string Info { get; private set; }
        public string Barcode { get; set; }
        /// <summary>
        /// Applies the same 13-character pattern that OK() uses, so it can be bound to show whether
        /// the current text is a short code.
        /// </summary>
        public bool IsPartOfSgtin => !string.IsNullOrEmpty(Barcode) && sgtinPartReg.IsMatch(Barcode);
        public bool WasCancelled { get; private set; }

        public void OK()
        {
            // Because && binds tighter than ||, this rejects the input when it is empty, or when
            // it is neither a 13-character code nor a full code accepted by
            // SgtinAction.IsMatchSgtin.
            if (isPossibleEnterFullSgtin
                && (string.IsNullOrEmpty(Barcode) || !sgtinPartReg.IsMatch(Barcode)
                && !Models.Inventory.SgtinAction.IsMatchSgtin(Barcode)))
            {
                Manager.Error($"Код '{Barcode}' не является КИЗ (кодом маркировки).");
                return;
            }

            // Without the full-code option, only the 13-character form is accepted.
            if ((!isPossibleEnterFullSgtin
                && (string.IsNullOrEmpty(Barcode) || !sgtinPartReg.IsMatch(Barcode))))
            {
                Manager.Error($"Код '{Barcode}' не является КИЗ (кодом маркировки), состоящим из 13 символов.");
                return;
            }

            // A null or empty return from the caller's check, or having no check at all, means the
            // code is accepted; any other text is shown as the error and the dialog stays open.
            string error = validateAction?.Invoke(Barcode);
            if (!string.IsNullOrEmpty(error))
            {
                Manager.Error(error);
                return;
            }

            WasCancelled = false;
            TryClose();
        }
    }
}
