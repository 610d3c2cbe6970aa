/*
 * Represents one row of the cashiers report, whose counts and money amounts are set by the caller;
 * average check sum, average items per check and the bonus total are computed when read. The
 * second constructor builds the summary row from a list of rows by adding up their amounts. Its
 * percentage fields are either added up or set to 100 or 0, depending on the allCashiers flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    // Строка отчёта группы отчётов "Отчёт по кассирам"
    public class CashiersReportLine
    {
        public CashiersReportLine()
        {

        }

        // сводная строка по отчёту
        public CashiersReportLine(List<CashiersReportLine> items, bool allCashiers)
        {
            Cashier = "ИТОГО";
            CashierId = -1;
            CheckCount = items.Sum(x => x.CheckCount);
            CheckProductCount = items.Sum(x => x.CheckProductCount);
            CheckLineCount = items.Sum(x => x.CheckLineCount);
            Quantity = items.Sum(x => x.Quantity);
            BonusSales = items.Sum(x => x.BonusSales);
            // With allCashiers the share is 100 when there were any bonus sales and 0 otherwise;
            // without it the rows' shares are added, e.g. 30 and 20 give 50.
            BonusSalesParticipationPercentage = allCashiers
                ? BonusSales > 0 ? 100 : 0
                : items.Sum(x => x.BonusSalesParticipationPercentage);
            PrioritySum = items.Sum(x => x.PrioritySum);
            PriorityParticipationPercentage = allCashiers
                ? PrioritySum > 0 ? 100 : 0
                : items.Sum(x => x.PriorityParticipationPercentage);
            RevenueSum = items.Sum(x => x.RevenueSum);
            // Unlike the bonus and priority shares, this one is 100 or 0 whatever allCashiers is.
            ParticipationPercentage = RevenueSum > 0 ? 100 : 0;
            Discount = items.Sum(x => x.Discount);
            MarkupSumAllowDiscount = items.Sum(x => x.MarkupSumAllowDiscount);
            MarkupSum = items.Sum(x => x.MarkupSum);
            var supplierSum = items.Sum(x => x.SupplierSum);
            SupplierSum = supplierSum;
            // Markup percent is recomputed from summed amounts rather than averaged, over the
            // revenue after discount of every check as in each line, e.g. markup 25 on revenue 200
            // gives 12.5; zero revenue gives 0.
            var revenue = RevenueSum + items.Sum(x => x.InternetOrderSum);
            MarkupPercent = revenue != 0
                ? Math.Round(MarkupSum / revenue * 100, 2)
                : 0;
            var promotionSum = items.Sum(x => x.PromotionSum);
            PromotionSum = promotionSum;
            PromotionParticipationPercentage = promotionSum > 0 ? 100 : 0;
            MarkupBonusSum = items.Sum(x => x.MarkupBonusSum);
            JunkBonusSum = items.Sum(x => x.JunkBonusSum);
            EmployeeBonusSum = items.Sum(x => x.EmployeeBonusSum);
            // Integer mean of the rows' shares, truncated by int division, e.g. 3 and 4 give 7 / 2
            // = 3; the Count check avoids dividing by zero.
            RevenueShare = items.Count > 0 ? items.Sum(x => x.RevenueShare) / items.Count : 0;
            RevenueShareSum = items.Sum(x => x.RevenueShareSum);
            InternetOrderSum = items.Sum(x => x.InternetOrderSum);
        }

        public int CashierId { get; set; }

        public string Cashier { get; set; }
        public int CheckCount { get; set; }
        /// <summary>
        /// Revenue divided by check count to two decimals, e.g. 1000 over 3 checks gives 333.33;
        /// zero checks give 0.
        /// </summary>
        public decimal AverageCheckSum => CheckCount == 0 ? 0 : Math.Round(RevenueSum / CheckCount, 2);
        public int CheckLineCount { get; set; }
        public int CheckProductCount { get; set; }
        /// <summary>
        /// The cast to decimal avoids integer division, and Math.Round rounds halves to even, so 5
        /// items over 2 checks gives 2.5, which becomes 2.
        /// </summary>
        public int AverageCheckCount => CheckCount == 0 ? 0 : decimal.ToInt32(Math.Round((decimal)CheckProductCount / CheckCount));
        public decimal Quantity { get; set; }
        public int BonusSales { get; set; }
        public decimal BonusSalesParticipationPercentage { get; set; }
        public decimal PrioritySum { get; set; }
        public decimal PriorityParticipationPercentage { get; set; }
        public decimal RevenueSum { get; set; }
        public decimal SupplierSum { get; set; }
        public decimal ParticipationPercentage { get; set; }
        public decimal Discount { get; set; }
        public decimal MarkupSum { get; set; } // наценка без учета скидки
        public decimal MarkupSumAllowDiscount { get; set; } // наценка с учетом скидки
        public decimal MarkupPercent { get; set; }
        public decimal PromotionSum { get; set; }
        public decimal PromotionParticipationPercentage { get; set; }
        public virtual decimal MarkupBonusSum { get; set; }
        public virtual decimal JunkBonusSum { get; set; }
        public virtual decimal EmployeeBonusSum { get; set; }
        /// <summary>
        /// Built from the three virtual bonus properties, so an override of any of them also
        /// changes this total.
        /// </summary>
        public virtual decimal BonusesSum => EmployeeBonusSum + MarkupBonusSum + JunkBonusSum;
        public virtual int RevenueShare { get; set; }
        public virtual decimal RevenueShareSum { get; set; }
        public virtual decimal InternetOrderSum { get; set; }        //Сумма по интернет-заказам
    }
}
