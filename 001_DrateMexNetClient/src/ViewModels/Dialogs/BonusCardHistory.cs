using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	// The accruals and write-offs of one bonus card, newest first, with the checks they came from.
	public class BonusCardHistory : SlimScreen
	{
		private readonly Guid cardId;

		public BonusCardHistory(Guid cardId)
		{
			this.cardId = cardId;
			DisplayName = "История бонусной карты";
		}

		public NotifyValue<List<BonusCardDetail>> Items { get; set; }

		public override async Task Load()
		{
			Items.Value = await Query(s => s.Query<BonusCardDetail>()
				.Where(x => x.BonusCard.Id == cardId)
				.Fetch(x => x.Check)
				.ThenFetch(x => x.Address)
				.OrderByDescending(x => x.Date)
				.ToList());
		}
	}
}
