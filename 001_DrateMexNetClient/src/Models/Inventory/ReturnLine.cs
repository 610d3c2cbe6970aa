/*
 * Represents one line of a return document, built from a stock item whose quantity it reserves
 * against that document. Supplier and retail sums are derived from Quantity, and the supplier
 * values are exposed to printing through the ITorg12Line interface. The Quantity setter rejects
 * non-positive values and raises change notifications for every value derived from it.
 * UpdateQuantity releases the old reservation, reserves the new amount and then stores it,
 * returning the stock logs and reserve records it collects.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using Common.NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
    public class ReturnLine : BaseLine, Print.ITorg12Line
    {
        private decimal _quantity;

        public virtual ReturnDoc Doc { get; set; }
        decimal? Print.ITorg12Line.Price => SupplierCost;
        decimal Print.ITorg12Line.Sum => SupplierSum;

        decimal Print.ITorg12Line.SumWithoutTax => SupplierSumWithoutNds;

        public override decimal Quantity
        {
            get => _quantity;
            set
            {
                // An unchanged value returns before validation and raises no notifications.
                if (_quantity == value)
                    return;

                if (value <= 0)
                    throw new EndUserException("Неверное количество");

                _quantity = value;
                OnPropertyChanged(nameof(Quantity));
                // Each of these properties is computed from Quantity, so listeners are told about
                // all of them together.
                OnPropertyChanged(nameof(SupplierSumWithoutNds));
                OnPropertyChanged(nameof(SupplierSum));
                OnPropertyChanged(nameof(RetailSum));
                OnPropertyChanged(nameof(NormalizedQuantity));
            }
        }


        /// <summary>
        /// A missing cost counts as zero: a quantity of 3 at a cost of 12.5 gives 37.5, and a null
        /// cost gives 0.
        /// </summary>
        public virtual decimal SupplierSumWithoutNds
            => Quantity * (SupplierCostWithoutNds ?? 0);

        public virtual decimal SupplierSum
            => Quantity * (SupplierCost ?? 0);

        public virtual decimal RetailSum
            => Quantity * (RetailCost ?? 0);

        /// Пересчитанное кол-во
        public virtual decimal NormalizedQuantity => GetNormalizedQuantity(Quantity);

        public override BaseDoc Owner => Doc;

        [Description("Товар с маркировкой")]
        public override bool IsMarking => Stock?.IsMarking ?? false;

        [Ignore]
        public override string Gtin
        {
            get { return Stock?.Gtin; }
            // Assigned values are discarded, so Gtin always reflects the current Stock.
            set { }
        }

        public override bool IsUnpacked => Stock?.Unpacked ?? false;

        public override Stock GetStock() => Stock;

        public virtual Stock Stock { get; set; }

        public override bool GetIsStrictMarking() => Stock.GetIsStrictMarking();

        /// <summary>
        /// Parameterless constructor for NHibernate materialization; it leaves the line without a
        /// document or stock.
        /// </summary>
        protected ReturnLine()
        {
        }

        public ReturnLine(ReturnDoc doc, Stock stock, decimal quantity, out DrateMex.Contract.StockLog log,
            out StockReserve reserveInfo)
        {
            // Validating first means no fields are filled and nothing is reserved for bad input.
            if (quantity <= 0)
                throw new EndUserException("Неверное количество");

            Doc = doc;
            Stock.Copy(stock, this);
            WaybillLineId = stock.WaybillLineId;
            Stock = stock;
            // The reservation uses the stored Quantity, and its log and reserve record go back to
            // the caller through the out parameters.
            Quantity = quantity;
            (log, reserveInfo) = Stock.Reserve(doc, Quantity);
        }

        public virtual (DrateMex.Contract.StockLog[] logs, StockReserve[] reserves) UpdateQuantity(decimal quantity)
        {
            if (quantity <= 0)
                throw new EndUserException("Неверное количество");

            // Lines of documents tied to an HsDocumentId cannot change, and the check runs before
            // any stock is touched.
            if (Doc.HsDocumentId != null)
                throw new EndUserException("Документ возврата создан на основании 605 документа ИС Честный знак и редактированию не подлежит!");

            var logs = new List<DrateMex.Contract.StockLog>();
            var reserveInfo = new List<StockReserve>();
            DrateMex.Contract.StockLog log;
            StockReserve info;
            (log, info) = Stock.Release(Doc, Quantity);
            // Null results are skipped, so either returned array may hold fewer than two entries.
            CollectionHelper.AddNotNull(logs, log);
            CollectionHelper.AddNotNull(reserveInfo, info);
            (log, info) = Stock.Reserve(Doc, quantity);
            CollectionHelper.AddNotNull(logs, log);
            CollectionHelper.AddNotNull(reserveInfo, info);
            Quantity = quantity;
            return (logs.ToArray(), reserveInfo.ToArray());

        }
    }
}
