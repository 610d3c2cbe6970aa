/*
 * Builds marking rows for the document held in Doc, reading either write-off or return lines
 * through a stateless NHibernate session. Both queries fetch each line's document with its address
 * and its stock in the same query. They keep only lines whose stock has a GTIN and a KatMark other
 * than 2, sort them by Product and project each into a MarkingLine tagged with the screen's
 * TypeDoc. A row counts as posted once its document status is Closed.
 */
using System;
using System.Linq;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
    public partial class Marking : SlimScreen, IBarcodeRawAware
    {
        /// <summary>
        /// Returns an empty array when the write-off document has no matching lines; the null GTIN
        /// filter drops stock that cannot be matched by barcode.
        /// </summary>
        MarkingLine[] GetWriteOffLines(IStatelessSession s)
        {
            // Vat is RetailCost times Nds over 100, rounded to two places, with a null on either
            // side counted as 0. For example, a cost of 150 at 10 gives 15.00. Quantity is cast to
            // int.
            return s.Query<WriteoffLine>()
                .Fetch(x => x.Doc)
                .ThenFetch(x => x.Address)
                .Fetch(x => x.Stock)
                .Where(x => x.Doc.Id == Doc.Id
                    && x.Stock.Gtin != null
                    && x.Stock.KatMark != 2)
                .OrderBy(x => x.Product)
                .Select(x => new MarkingLine()
                {
                    Id = x.Id,
                    Product = x.Product,
                    Producer = x.Producer,
                    SerialNumber = x.SerialNumber,
                    Gtin = x.Stock.Gtin,
                    TypeDoc = TypeDoc,
                    Document = x,
                    Stock = x.Stock,
                    Exp = x.Exp,
                    Unit = x.Stock.Unit,
                    Cost = x.RetailCost,
                    Quantity = (int)x.Quantity,
                    Multiplicy = x.Multiplicity,
                    IsPosted = x.Doc.Status == DocStatus.Closed,
                    Vat = Math.Round(((x.RetailCost ?? 0) * (x.Nds ?? 0)) / 100, 2)
                })
                .ToArray();
        }

        /// <summary>
        /// Same projection as the write-off query, so both document types fill the marking grid
        /// alike.
        /// </summary>
        MarkingLine[] GetReturnLines(IStatelessSession s)
        {
            // Unlike write-offs, return lines whose stock is OnHold are also excluded.
            return s.Query<ReturnLine>()
                .Fetch(x => x.Doc)
                .ThenFetch(x => x.Address)
                .Fetch(x => x.Stock)
                .Where(x => x.Doc.Id == Doc.Id
                    && x.Stock.Gtin != null
                    && x.Stock.Status != StockStatus.OnHold
                    && x.Stock.KatMark != 2)
                .OrderBy(x => x.Product)
                .Select(x => new MarkingLine()
                {
                    Id = x.Id,
                    Product = x.Product,
                    Producer = x.Producer,
                    SerialNumber = x.SerialNumber,
                    Gtin = x.Stock.Gtin,
                    TypeDoc = TypeDoc,
                    Document = x,
                    Stock = x.Stock,
                    Exp = x.Exp,
                    Unit = x.Stock.Unit,
                    Cost = x.RetailCost,
                    Quantity = (int)x.Quantity,
                    Multiplicy = x.Multiplicity,
                    IsPosted = x.Doc.Status == DocStatus.Closed,
                    Vat = Math.Round(((x.RetailCost ?? 0) * (x.Nds ?? 0)) / 100, 2)
                })
                .ToArray();
        }
    }
}
