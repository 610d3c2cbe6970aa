/*
 * Builds the rows for the marking screen from the lines of the current document, with one method
 * for reassessment documents and one for shipping documents. Each queries through the stateless
 * session it is given and needs Doc to be set first. Both keep only lines of that document whose
 * stock has a Gtin and a KatMark other than 2, sort them by product and copy fields into
 * MarkingLine.
 */
using System.Linq;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
    public partial class Marking : SlimScreen, IBarcodeRawAware
    {
        /// <summary>
        /// Takes Gtin, Unit and Stock from the line's SrcStock. Every row gets the screen's
        /// TypeDoc, and IsPosted is true only when the document status is Closed.
        /// </summary>
        private MarkingLine[] ReassessmentLines(IStatelessSession s)
        {
            // Vat is a per-unit amount from RetailCost and the Nds percent, rounded to two places:
            // 110 at 10 gives 11.00, and a null in either gives 0. The (int) cast drops any
            // fraction of Quantity.
            return s.Query<ReassessmentLine>().Fetch(x => x.Doc)
                    .ThenFetch(x => x.Address)
                    .Fetch(x => x.SrcStock)
                    .Where(x => x.Doc.Id == Doc.Id && x.SrcStock.Gtin != null && x.SrcStock.KatMark != 2)
                    .OrderBy(x => x.Product)
                    .Select(x => new MarkingLine {
                        Id = x.Id,
                        Product = x.Product,
                        Producer = x.Producer,
                        SerialNumber = x.SerialNumber,
                        Gtin = x.SrcStock.Gtin,
                        TypeDoc = TypeDoc,
                        Document = x,
                        Stock = x.SrcStock,
                        Exp = x.Exp,
                        Unit = x.SrcStock.Unit,
                        Cost = x.RetailCost,
                        Quantity = (int)x.Quantity,
                        Multiplicy = x.Multiplicity,
                        IsPosted = x.Doc.Status == DocStatus.Closed,
                        Vat = decimal.Round((x.RetailCost ?? 0) * (x.Nds ?? 0) / 100, 2)
                    }).ToArray();
        }

        /// <summary>
        /// Same projection as ReassessmentLines, but Gtin, Unit and Stock come from the line's own
        /// Stock.
        /// </summary>
        private MarkingLine[] ShippingLines(IStatelessSession s)
        {
            // The Fetch calls load Doc with its Address and Stock in the same query, so the
            // projection can read them directly.
            return s.Query<ShippingLine>().Fetch(x => x.Doc)
                    .ThenFetch(x => x.Address)
                    .Fetch(x => x.Stock)
                    .Where(x => x.Doc.Id == Doc.Id && x.Stock.Gtin != null && x.Stock.KatMark != 2)
                    .OrderBy(x => x.Product)
                    .Select(x => new MarkingLine {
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
                        Vat = decimal.Round((x.RetailCost ?? 0) * (x.Nds ?? 0) / 100, 2)
                    }).ToArray();
        }
    }
}
