/*
 * InternetOrder holds an internet order's number, phone, stock rows and document date, and turns
 * those rows into a return document or a reassessment document. Each AndPost method builds a new
 * document and passes it to its matching Create method, which reloads every row from the session
 * and adds lines for stock still on hand. The document is posted only when the login lacks write
 * permission for that document kind. GetWarning queries for rows of the same order that are no
 * longer in Stocks and lists everything not fully available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using Common.Tools;
using NHibernate;
using static Common.Tools.CollectionExtention;

namespace DrateMex.Net.Client.Models.Inventory
{
    public class InternetOrder
    {
        public InternetOrder(string number, string phone, Stock[] stocks, DateTime documentDate)
        {
            Number = number;
            Phone = phone;
            Stocks = stocks;
            DocumentDate = documentDate;
        }

        public string Number { get; set; }
        public string Phone { get; set; }
        public Stock[] Stocks { get; set; }
        public DateTime DocumentDate { get; set; }
        /// <summary>
        /// Whole days since DocumentDate plus one, truncated: 36 hours ago gives TotalDays 1.5,
        /// cast to 1, result 2; the same moment gives 1.
        /// </summary>
        public int Days => (int)(DateTime.Now - DocumentDate).TotalDays + 1;

        //накладная в которую будут добавлены строки интернет-заказа
        //если накладная уже существует то в нее можно добавить строки
        //если нет создаем НО НЕ проводим
        public ReturnDoc CreateReturnDoc(ISession session, Address address, Login login,
            ReturnDoc doc)
        {
            // Throws before the document is created, so an empty order leaves no document behind.
            if (!Stocks.Any())
                throw new EndUserException("Пустой интернет-заказ " + Number);

            doc.Create(session, login.ActiveApp, login);
            doc.NumberShemaReturn = 415;
            foreach (var stockInternetOrder in Stocks) {
                // Each row is reloaded by Id, so the session's current quantity is used rather
                // than the order's copy; rows with zero or negative quantity add no line, and
                // positive ones add their whole quantity.
                var stock = session.Load<Stock>(stockInternetOrder.Id);
                if (stock.Quantity > 0)
                    doc.AddLine(session, stock, stock.Quantity);
            }

            return doc;
        }

        public ReturnDoc CreateReturnDocAndPost(ISession session, Address address, App app,
            Login login, DateTime supplierPostDate)
        {
            // The supplier comes from the first row alone, and SupplierId must have a value.
            var supplier = session.Load<Supplier>(Stocks[0].SupplierId.Value);
            var doc = new ReturnDoc(address, login.ActiveApp, login, supplier);
            doc = CreateReturnDoc(session, address, login, doc);
            var haswritePermission = login.HasWritePermission(PermissionItem.ReturnToSupplier);
            // Without write permission the document is posted here; otherwise it is returned
            // unposted.
            if (!haswritePermission)
                doc.Post(session, supplierPostDate);
            return doc;
        }

        public ReassessmentDoc CreateReassembleDoc(ISession session, Address address,
            Login login, ReassessmentDoc doc)
        {
            if (!Stocks.Any())
                throw new EndUserException("Пустой интернет-заказ " + Number);

            // The document is saved before any line is added.
            doc.Save(session, login);
            foreach (var stockInternetOrder in Stocks) {
                var stock = session.Load<Stock>(stockInternetOrder.Id);
                if (stock.Quantity > 0)
                    doc.AddLine(session, stock, stock.Clone());
            }

            //для проверки статуса в базе
            doc.Save(session, login);
            return doc;
        }

        public async Task<string> GetWarning(ISessionAsync db)
        {
            var productWarnings = new List<string>();
            foreach (var stock in Stocks) {
                // Reports the shortfall as SupplyQuantity minus Quantity: supply 5 with 3 left
                // reports 2.
                if (stock.Quantity != stock.SupplyQuantity)
                    productWarnings
                        .Add(
                            $"{stock.Product} в количестве {stock.SupplyQuantity - stock.Quantity} в статусе {stock.Status.GetDescription()}");
            }

            var waybillIds = Stocks.Select(x => x.WaybillId).Distinct().ToArray();
            var stockIds = Stocks.Select(x => x.Id).ToArray();
            // Finds stock with the same order number, phone and date in this order's waybills
            // whose Id is not among this order's rows.
            var movedStocks = await db.Query<Stock>()
                .Where(x => x.InternetOrderId == this.Number
                    && x.InternetOrderPhone == this.Phone
                    && x.DocumentDate == this.DocumentDate
                    && waybillIds.Contains(x.WaybillId)
                    && !stockIds.Contains(x.Id)
                )
                .ToList();
            foreach (var stock in movedStocks) {
                var quantity = stock.Quantity;
                var status = stock.Status.GetDescription();
                // A row with nothing left reports its supply quantity under the status "sold out"
                // instead of zero.
                if (quantity == 0) {
                    quantity = stock.SupplyQuantity;
                    status = "Распродано";
                }

                productWarnings
                    .Add($"{stock.Product} в количестве {quantity} в статусе {status}");
            }

            // Null, not an empty string, means there is nothing to warn about.
            if (productWarnings.Count == 0)
                return null;

            // Product lines are joined with Environment.NewLine, while the surrounding text uses
            // literal \r\n breaks.
            var warnings = productWarnings.Implode(Environment.NewLine);
            return "Товар\r\n"
                + warnings
                + "\r\nНЕ доступен к продаже.\r\n"
                + "Если покупатель готов забрать заказ без этого товара, "
                + "ИЗВЛЕКИТЕ указанные выше препараты из упаковки Интернет-заказа перед передачей покупателю!";
        }

        public ReassessmentDoc CreateReassembleDocAndPost(ISession session,
            Address address, Login login)
        {
            var doc = new ReassessmentDoc(address, login.ActiveApp, login);
            doc = CreateReassembleDoc(session, address, login, doc);
            var haswritePermission = login.HasWritePermission(PermissionItem.ReassessmentDoc);
            if (!haswritePermission)
                doc.Post(session);
            return doc;
        }
    }
}
