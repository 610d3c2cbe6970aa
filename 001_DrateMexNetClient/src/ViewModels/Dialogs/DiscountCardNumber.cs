/*
 * Takes a card number or phone number, typed or scanned, and checks that it has at least four
 * digits and nothing but digits. It then searches discount cards by barcode or phone and leaves
 * the matches in Cards. Only a search that finds at least one card clears WasCancelled and closes
 * the dialog. A scan writes the barcode into Number and runs the same OK path, with a flag that
 * keeps the full value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI.Legacy;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public class DiscountCardNumber : SlimScreen, ICancelable, IBarcodeAware
    {
        public DiscountCardNumber() 
        {
            WasCancelled = true;
            DisplayName = "Дисконтные карты";
        }

        public string Number { get; set; }
        public string NumberSearch { get; private set; }
        public bool WasCancelled { get; private set; }
        public List<DiscountCard> Cards { get; set; }

        void IBarcodeAware.BarcodeScanned(string barcode)
        {
            // The scan handler does not await the task; it hands it to ProcessResult instead.
            BarcodeScanned(barcode).ProcessResult();
        }

        /// <summary>
        /// Set by a scan and not cleared anywhere in this class, so once a scan has happened, later
        /// typed entries are also searched without being shortened.
        /// </summary>
        private bool _wasScan = false;

        public async Task BarcodeScanned(string barcode)
        {
            Number = barcode;
            _wasScan = true;

            await OK();
        }

        public async Task OK() 
        {
            if (string.IsNullOrWhiteSpace(Number))
            {
                Manager.Error("Не указан номер/штрих-код либо номер телефона дисконтной карты");
                return;
            }

            // This rejects spaces, signs and letters; blank input was already caught above.
            if (!Number.All(char.IsDigit))
            {
                Manager.Error("Поле 'Номер карты/Номер телефона' может содержать только цифры");
                return;
            }

            if (Number.Length < 4)
            {
                Manager.Error("Введите в поле 'Номер карты/Номер телефона' не менее 4-х цифр");
                return;
            }

            var length = Number.Length;
            // A typed entry longer than ten digits is cut to its last ten, for example
            // 123456789012 is searched as 3456789012. Scanned barcodes are searched in full.
            if (!_wasScan && length > 10)
            {
                NumberSearch = Number.Substring(length - 10, 10);
            }
            else
            {
                NumberSearch = Number;
            }

            Cards = await Query(s => DiscountCard.GetByBarcodeOrPhone(s, NumberSearch));

            // When nothing matches, the method returns with WasCancelled still true, so the user
            // can try again.
            if (!Cards.Any())
            {
                Manager.Warning("Дисконтная карта не найдена");
                return;
            } 

            WasCancelled = false;
            TryClose();
        }
    }
}
