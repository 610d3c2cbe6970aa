/*
 * Provides a dialog search over storage shelves and a row type describing a reserving document.
 * Typing into Term is throttled on the UI scheduler, each settled term runs LoadStorageShelf
 * through a stateless session query, and the resulting list is pushed into Items. ReserveDoc
 * formats its reserved quantity for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using DrateMex.Contract;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class StorageSearch : BaseNotify
	{
		public NotifyValue<string> Term { get; set; } = new NotifyValue<string>();
		public NotifyValue<List<StorageShelf>> Items { get; set; } = new NotifyValue<List<StorageShelf>>();
		public NotifyValue<StorageShelf> Current { get; set; } = new NotifyValue<StorageShelf>();
		public StorageSearch(string term, StorageShelfEnum type, CancellationToken token, Env env)
		{
			Term.Value = term;
			Term.Throttle(Consts.TextInputLoadTimeout, env.UiScheduler)
				.SelectMany(t => env.RxQuery(s => LoadStorageShelf(s, type, t), token))
				.Subscribe(Items, token);
		}

		public List<StorageShelf> LoadStorageShelf(IStatelessSession s, StorageShelfEnum type, string t)
		{
			// When the term equals the selected shelf's value and a list is already loaded, that
			// list is reused instead of querying again.
			if (Current.Value?.Value == t && Items.Value != null)
			{
				return Items.Value;
			}

			t = t?.Trim();
			// Spaces become wildcards, so "a b" matches "%a%b%"; type 0 maps to 0, any other value
			// to 1.
			var storageShelves = s.CreateSQLQuery(@"
select {s.*}
from storageshelves s
where s.Type = :type and s.Value like :term
	and s.Hidden = 0
group by s.value
order by s.Value
limit 1000")
				.AddEntity("s", typeof(StorageShelf))
				.SetParameter("type", type == 0 ? 0 : 1)
				.SetParameter("term", "%" + t?.Replace(" ", "%") + "%")
				.List<StorageShelf>().ToList();
			return Catalog.SortByScore(storageShelves, x => x.Value, t);
		}
	}

	public class ReserveDoc
	{
		public Guid DocId { get; set; }
		
		public string DisplayDoc { get; set; }
		
		public InventoryDocType? TypeDoc {
			get;
			set;
		}

		public string NumberDoc {
			get;
			set;
		}

		public DateTime? DateDoc { get; set; }
		
		public uint? UserId { get; set; }
		
		public decimal ReserveQuantity { get; set; }
		public int Multiplicity { get; set; }
		
		public string DisplayReserve {
			get {
				// A multiplicity of 0 or 1 shows only the quantity, e.g. 2.5; otherwise 2.5/3.
				if (Multiplicity <= 1) {
					return ReserveQuantity.ToString("0.##");
				}
				return $"{ReserveQuantity:0.##}/{Multiplicity:0.##}";
			} 
		}
	}
}
