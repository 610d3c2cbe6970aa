/*
 * Models an order with its lines and attached checks, and exposes a display status name, a total
 * sum and a processing flag. The reported status is derived: once checks are attached, certain
 * stored statuses read as Formalized. Each line can swap its stock reference for the full record
 * queried through a stateless session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Parts;
using NHibernate;
using NHibernate.Linq;
using Newtonsoft.Json;

#pragma warning disable 659

namespace DrateMex.Net.Client.Models.Inventory
{
    public class AsnaOrder : AsnaOrderAttr
    {
        public AsnaOrder()
        {
            Lines = new List<AsnaOrderLine>();
            Checks = new List<Check>();
        }

        public string StatusName => DescriptionHelper.GetDescription(Status);

        public IList<AsnaOrderLine> Lines { get; set; }
        public IList<Check> Checks { get; set; }

        /// <summary>
        /// A null Lines list yields zero; lines of 2 × 10.5 and 1 × 3 give 24.
        /// </summary>
        public decimal Sum => Lines?.Sum(l => l.Quantity * l.Price) ?? decimal.Zero;

        /// <summary>
        /// Reads the overridden Status, so attached checks can turn this flag off for Created or
        /// Assembled orders.
        /// </summary>
        [Style(Description = "Требуется обработка")]
        public virtual bool IsProcessingRequired => Status == AsnaOrderStatus.Created ||
            Status == AsnaOrderStatus.Assembled ||
            IsDisassembledRequired;

        /// <summary>
        /// The setter writes the base value unchanged, so clearing the checks brings back the
        /// stored status.
        /// </summary>
        public override AsnaOrderStatus Status
        {
            get => Checks != null
                && Checks.Any()
                && StatusesEditableByStore.Contains(base.Status)
                    ? AsnaOrderStatus.Formalized
                    : base.Status;
            set => base.Status = value;
        }
    }

    public class AsnaOrderLine
    {
        public Guid Id { get; set; }
        public uint Quantity { get; set; }
        public decimal Price { get; set; }

        public Stock Stock { get; set; }

        public bool IsStockLoaded { get; private set; }

        /// <summary>
        /// Skips the query when there is no reference or it is already loaded; when no record
        /// matches the Id, the flag stays false and a later call queries again.
        /// </summary>
        public virtual void LoadStock(IStatelessSession session)
        {
            if (Stock == null || IsStockLoaded)
                return;
            var stock = session.Query<Stock>()
                .FirstOrDefault(x => x.Id == Stock.Id);
            if (stock != null)
            {
                Stock = stock;
                IsStockLoaded = true;
            }
        }
    }
}
