using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// A lot whose series may be defective, with the halts of the marking system on its GTIN and series: Ok marks it
	/// defective (off sale), Not lifts the suspicion. The change is logged for the server.
	/// </summary>
	public class EditDefectSeries : SlimScreen
	{
		private readonly Guid id;

		public EditDefectSeries(Guid id)
		{
			DisplayName = "Забракованная серия";
			this.id = id;
		}

		public NotifyValue<Stock> Stock { get; set; }
		public NotifyValue<List<Rejections>> Rejects { get; set; }

		public override async Task Load()
		{
			Stock.Value = await Query(s => s.Query<Stock>().First(x => x.Id == id));
			var gtin = Stock.Value.Gtin;
			var series = Stock.Value.SerialNumber;
			Rejects.Value = await Query(s => s.Query<Rejections>()
				.Where(x => x.Gtin == gtin && x.batch == series)
				.OrderByDescending(x => x.HaltDate)
				.ToList());
		}

		public Task Ok() => SetStatus(RejectStatus.Defective);

		public Task Not() => SetStatus(RejectStatus.NotDefective);

		public void Close()
		{
			TryClose();
		}

		private async Task SetStatus(RejectStatus status)
		{
			await Session(s => {
				var stock = s.Get<Stock>(id);
				stock.RejectStatus = status;
				stock.IsNew = true;
				s.Update(stock);
				s.Save(new StockLog(id, nameof(Models.Inventory.Stock.RejectStatus), stock.RejectStatus));
			});
			NotifyDbChanged(typeof(Stock));
			TryClose();
		}
	}
}
