/*
 * Builds the rows of a check table, copying or aggregating the money columns from Check objects.
 * The constructors make four kinds of row: one check copied as is, a dated aggregate over a list
 * of checks, a total over checks or over rows already built, and a returns row with only the two
 * payment sums. The Date setter also rewrites DateStr from whether Check is already set, so
 * constructors must assign Check before Date. Total and returns rows write a text label into
 * DateStr and leave Date unset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    //Строка таблицы работы с чеками
    public class CheckRow : BaseNotify
    {
        /// <summary>
        /// Backing field for Date, kept so the setter can refresh DateStr on every assignment.
        /// </summary>
        private DateTime? _date;

        //Серия рецепта
        public string RecipeSeries { get; set; } = string.Empty;

        //Номер рецепта
        public string RecipeNumber { get; set; } = string.Empty;

        //Дата рецепта
        public string RecipeDate { get; set; } = string.Empty;

        public CheckRow()
        {
        }

        //Конструктор по строке с суммами продаж
        public CheckRow(DateTime? date, List<Check> checks)
        {
            Date = date;
            // Return checks count negatively, so a 100 cash sale and a 30 cash return give 70. A
            // null list yields 0 in every column, and so does an empty one, since Sum of an empty
            // sequence is 0.
            PaymentByCash = checks?.Sum(y => y.CheckType == CheckType.CheckReturn ? -y.PaymentByCash : y.PaymentByCash) ?? 0;
            PaymentByCard = checks?.Sum(y => y.CheckType == CheckType.CheckReturn ? -y.PaymentByCard : y.PaymentByCard) ?? 0;
            Sum = checks?.Sum(y => y.CheckType == CheckType.CheckReturn ? -y.Sum : y.Sum) ?? 0;
            FreeSaleSum = checks?.Sum(y => y.CheckType == CheckType.CheckReturn ? -y.FreeSaleSum : y.FreeSaleSum) ?? 0;
            StockSum = checks?.Sum(y => y.CheckType == CheckType.CheckReturn ? -y.StockSum : y.StockSum) ?? 0;
            InternetOrderSum = checks?.Sum(y => y.CheckType == CheckType.CheckReturn ? -y.InternetOrderSum : y.InternetOrderSum) ?? 0;
            DiscountSum = checks?.Sum(y => y.CheckType == CheckType.CheckReturn ? -y.DiscountSum : y.DiscountSum) ?? 0;
            GiftCardSum = checks?.Sum(y => y.CheckType == CheckType.CheckReturn ? -y.GiftCardSum : y.GiftCardSum) ?? 0;
            SupplySum = checks?.Sum(y => y.CheckType == CheckType.CheckReturn ? -y.SupplySum : y.SupplySum) ?? 0;
        }

        //Конструктор для одиночного чека
        public CheckRow(Check check)
        {
            // Check is set before Date so that the Date setter formats DateStr with the time, not
            // as a short date. A null check throws on check.Date.
            Check = check;
            Date = check.Date;
            PaymentByCash = check.PaymentByCash;
            PaymentByCard = check.PaymentByCard;
            Sum = check.Sum;
            FreeSaleSum = check.FreeSaleSum;
            StockSum = check.StockSum;
            InternetOrderSum = check.InternetOrderSum;
            DiscountSum = check.DiscountSum;
            GiftCardSum = check.GiftCardSum;
            SupplySum = check.SupplySum;
        }

        //Конструктор для строки с итоговыми суммами продаж
        public CheckRow(List<Check> checks) : this(null, checks)
        {
            // The chained constructor leaves DateStr null, since Date is null, so the label is
            // written afterwards and replaces it.
            DateStr = "ИТОГО";
        }

        //Конструктор для строки с итоговыми суммами продаж
        public CheckRow(List<CheckRow> rows)
        {
            DateStr = "ИТОГО";
            // Rows are summed as they stand with no sign flip, because aggregate rows already
            // carry returns as negatives.
            PaymentByCash = rows?.Sum(y => y.PaymentByCash) ?? 0;
            PaymentByCard = rows?.Sum(y => y.PaymentByCard) ?? 0;
            Sum = rows?.Sum(y => y.Sum) ?? 0;
            FreeSaleSum = rows?.Sum(y => y.FreeSaleSum) ?? 0;
            StockSum = rows?.Sum(y => y.StockSum) ?? 0;
            InternetOrderSum = rows?.Sum(y => y.InternetOrderSum) ?? 0;
            DiscountSum = rows?.Sum(y => y.DiscountSum) ?? 0;
            GiftCardSum = rows?.Sum(y => y.GiftCardSum) ?? 0;
            SupplySum = rows?.Sum(y => y.SupplySum) ?? 0;
        }

        //Конструктор для строки с итоговыми суммами возвратов
        public CheckRow(decimal paymentByCash, decimal paymentByCard)
        {
            // Only the payment columns are filled. The other sums stay 0 and Date stays null.
            DateStr = "Сумма возвратов ";
            PaymentByCash = paymentByCash;
            PaymentByCard = paymentByCard;
        }

        //Чек
        public Check Check { get; set; }

        //Строка соответсвует чеку не пустая
        public bool IsCheckNotEmpty => Check != null;

        //Дата
        public DateTime? Date
        {
            get => _date;
            set
            {
                _date = value;
                // A row with a Check shows its full date and time, while an aggregate row shows
                // only the day. A null Date makes DateStr null.
                DateStr = Check != null ? Date?.ToString() : Date?.ToShortDateString();
            }
        }

        //Строковый вариант даты
        [Description("Дата")]
        public string DateStr { get; set; }

        //Общая сумма
        public decimal Sum { get; set; }

        //Оплата подарочными картами
        public decimal GiftCardSum { get; set; }

        //Оплата покупателем картой
        public decimal PaymentByCard { get; set; }

        //Оплата покупателем наличными
        public decimal PaymentByCash { get; set; }

        //ВЗЛП
        public decimal FreeSaleSum { get; set; }

        //Интернет-заказы
        public decimal InternetOrderSum { get; set; }

        //Акционный товар
        public decimal StockSum { get; set; }

        //УценНика
        public decimal DiscountSum { get; set; }

        //С поставки
        public decimal SupplySum { get; set; }
    }
}
