/*
 * Holds one row of a goods report. Supplier, stock, retail, fact and discount amounts each come as
 * a total, a without-NDS value and separate NDS10 and NDS20 pairs. Markup and markup percent are
 * computed on read from matching stock and supplier pairs. Description is built lazily from the
 * document fields and cached. IsDocument marks rows that carry both an Id and a TypeDoc.
 */
using System;
using System.Linq;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class GoodsReporWithNDSLine : BaseNotify
    {
        [Style()]
        public bool Bold { get; set; }
        public uint Sort1 { get; set; }
        public int Sort2 { get; set; }
        public string MovementType { get; set; }
        public string Counterparty { get; set; }
        public string Document { get; set; }
        public DateTime? DocumentDate { get; set; }
        public string NumberDoc { get; set; }

        /// <summary>
        /// Cache for Description; null means not built or set yet.
        /// </summary>
        private string _description;
        public string Description
        {
            get
            {
                // Once non-null, the cached text wins, so later changes to Document, NumberDoc or
                // DocumentDate do not show up unless the setter replaces it.
                if (_description != null)
                    return _description;

                // With Document null or empty nothing is cached and null is returned, so each
                // later read tries again. Example: Document "Invoice", NumberDoc "15" gives nine
                // spaces, then "Invoice №15 от " and the short date; a null DocumentDate adds
                // nothing, so the text ends in " от ".
                if (!String.IsNullOrEmpty(Document))
                    _description = String.Concat(
                        "         ",
                        Document,
                        " №",
                        NumberDoc,
                        " от ",
                        DocumentDate?.ToShortDateString());

                return _description;
            }
            set
            {
                // Setting null clears the cache, so the next read rebuilds the text from the
                // document fields.
                _description = value;
            }
        }

        public decimal? SupplierSum { get; set; }
        public decimal? SupplierSumWithOutNDS { get; set; }
        public decimal? SupplierSumWithOutNDS10 { get; set; }
        public decimal? SupplierSumNDS10 { get; set; }
        public decimal? SupplierSumWithOutNDS20 { get; set; }
        public decimal? SupplierSumNDS20 { get; set; }

        public decimal? StockSum { get; set; }
        public decimal? StockSumWithOutNDS { get; set; }
        public decimal? StockSumWithOutNDS10 { get; set; }
        public decimal? StockSumNDS10 { get; set; }
        public decimal? StockSumWithOutNDS20 { get; set; }
        public decimal? StockSumNDS20 { get; set; }

        public decimal? RetailSum { get; set; }
        public decimal? RetailSumWithOutNDS { get; set; }
        public decimal? RetailSumWithOutNDS10 { get; set; }
        public decimal? RetailSumNDS10 { get; set; }
        public decimal? RetailSumWithOutNDS20 { get; set; }
        public decimal? RetailSumNDS20 { get; set; }

        /// <summary>
        /// Stock over supplier as a percent, rounded to two decimals. Example: supplier 80, stock
        /// 100 gives (20 / 80) * 100 = 25.00. Null when supplier is null or zero, which avoids
        /// dividing by zero, when stock is null, or when Document starts with "Распаковка"; a null
        /// Document still gets a percent.
        /// </summary>
        public decimal? RetailMarkupPercent
        {
            get
            {
                // Scales the ratio to a percent; .Value cannot throw because both operands were
                // checked for null.
                var one = 100;
                if (SupplierSum != null && SupplierSum != 0 && StockSum != null)
                    if (!(Document?.StartsWith("Распаковка") ?? false))
                        return Math.Round((((StockSum - SupplierSum) / SupplierSum) * one).Value, 2); 
                return  null;
            }
        }

        /// <summary>
        /// Same rule as RetailMarkupPercent, applied to the without-NDS stock and supplier pair.
        /// </summary>
        public decimal? RetailMarkupPercentWithOutNDS
        {
            get
            {
                var one = 100;
                if (SupplierSumWithOutNDS != null && SupplierSumWithOutNDS != 0 && StockSumWithOutNDS != null)
                    if (!(Document?.StartsWith("Распаковка") ?? false))
                        return Math.Round((((StockSumWithOutNDS - SupplierSumWithOutNDS) / SupplierSumWithOutNDS) * one).Value, 2);
                return null;
            }
        }

        /// <summary>
        /// Same percent rule for the WithOutNDS10 pair.
        /// </summary>
        public decimal? RetailMarkupPercentWithOutNDS10
        {
            get
            {
                var one = 100;
                if (SupplierSumWithOutNDS10 != null && SupplierSumWithOutNDS10 != 0 && StockSumWithOutNDS10 != null)
                    if (!(Document?.StartsWith("Распаковка") ?? false))
                        return Math.Round((((StockSumWithOutNDS10 - SupplierSumWithOutNDS10) / SupplierSumWithOutNDS10) * one).Value, 2);
                return null;
            }
        }


        /// <summary>
        /// Same percent rule for the NDS10 pair.
        /// </summary>
        public decimal? RetailMarkupPercentNDS10
        {
            get
            {
                var one = 100;
                if (SupplierSumNDS10 != null && SupplierSumNDS10 != 0 && StockSumNDS10 != null)
                    if (!(Document?.StartsWith("Распаковка") ?? false))
                        return Math.Round((((StockSumNDS10 - SupplierSumNDS10) / SupplierSumNDS10) * one).Value, 2);
                return null;
            }
        }

        /// <summary>
        /// Same percent rule for the WithOutNDS20 pair.
        /// </summary>
        public decimal? RetailMarkupPercentWithOutNDS20
        {
            get
            {
                var one = 100;
                if (SupplierSumWithOutNDS20 != null && SupplierSumWithOutNDS20 != 0 && StockSumWithOutNDS20 != null)
                    if (!(Document?.StartsWith("Распаковка") ?? false))
                        return Math.Round((((StockSumWithOutNDS20 - SupplierSumWithOutNDS20) / SupplierSumWithOutNDS20) * one).Value, 2);
                return null;
            }
        }

        /// <summary>
        /// Same percent rule for the NDS20 pair.
        /// </summary>
        public decimal? RetailMarkupPercentNDS20
        {
            get
            {
                var one = 100;
                if (SupplierSumNDS20 != null && SupplierSumNDS20 != 0 && StockSumNDS20 != null)
                    if (!(Document?.StartsWith("Распаковка") ?? false))
                        return Math.Round((((StockSumNDS20 - SupplierSumNDS20) / SupplierSumNDS20) * one).Value, 2);
                return null;
            }
        }

        /// <summary>
        /// Plain difference, not rounded. There is no zero or Document check, so rows whose percent
        /// is null can still show a markup. Example: stock 100, supplier 80 gives 20.
        /// </summary>
        public decimal? RetailMarkup
        {
            get
            {
                if (StockSum != null && SupplierSum != null)
                    return StockSum - SupplierSum;
                return null;
            }
        }

        /// <summary>
        /// Difference of the without-NDS pair; null if either side is null.
        /// </summary>
        public decimal? RetailMarkupWithOutNDS
        {
            get
            {
                if (StockSumWithOutNDS != null && SupplierSumWithOutNDS != null)
                    return StockSumWithOutNDS - SupplierSumWithOutNDS;
                return null;
            }
        }

        /// <summary>
        /// Difference of the WithOutNDS10 pair.
        /// </summary>
        public decimal? RetailMarkupWithOutNDS10
        {
            get
            {
                if (StockSumWithOutNDS10 != null && SupplierSumWithOutNDS10 != null)
                    return StockSumWithOutNDS10 - SupplierSumWithOutNDS10;
                return null;
            }
        }

        /// <summary>
        /// Difference of the NDS10 pair.
        /// </summary>
        public decimal? RetailMarkupNDS10
        {
            get
            {
                if (StockSumNDS10 != null && SupplierSumNDS10 != null)
                    return StockSumNDS10 - SupplierSumNDS10;
                return null;
            }
        }

        /// <summary>
        /// Difference of the WithOutNDS20 pair.
        /// </summary>
        public decimal? RetailMarkupWithOutNDS20
        {
            get
            {
                if (StockSumWithOutNDS20 != null && SupplierSumWithOutNDS20 != null)
                    return StockSumWithOutNDS20 - SupplierSumWithOutNDS20;
                return null;
            }
        }

        /// <summary>
        /// Difference of the NDS20 pair.
        /// </summary>
        public decimal? RetailMarkupNDS20
        {
            get
            {
                if (StockSumNDS20 != null && SupplierSumNDS20 != null)
                    return StockSumNDS20 - SupplierSumNDS20;
                return null;
            }
        }

        /// <summary>
        /// Stored values only; nothing in this class derives them or reads them.
        /// </summary>
        public decimal? FactSum { get; set; }
        public decimal? FactSumWithOutNDS { get; set; }
        public decimal? FactSumWithOutNDS10 { get; set; }
        public decimal? FactSumNDS10 { get; set; }
        public decimal? FactSumWithOutNDS20 { get; set; }
        public decimal? FactSumNDS20 { get; set; }

        public decimal? FreeSaleSum { get; set; }

        /// <summary>
        /// Set from outside and not linked to Discont here; neither value is computed from the
        /// other.
        /// </summary>
        public decimal? DiscontPercent { get; set; }
        public decimal? Discont { get; set; }
        public decimal? DiscontWithOutNDS { get; set; }
        public decimal? DiscontWithOutNDS10 { get; set; }
        public decimal? DiscontNDS10 { get; set; }
        public decimal? DiscontWithOutNDS20 { get; set; }
        public decimal? DiscontNDS20 { get; set; }
        /// <summary>
        /// Together with TypeDoc, this decides IsDocument.
        /// </summary>
        public Guid? Id { get; set; }
        public InventoryDocType? TypeDoc { get; set; }
        // A row of one document (not a total): it can be opened.
        public bool IsDocument => TypeDoc != null && Id != null;
        /// <summary>
        /// Can return null when Document is empty and no description has been set.
        /// </summary>
        public override string ToString() => Description;
    }
}
