/*
 * Builds the unpacking journal: lines whose document closed within the Begin–End range, optionally
 * without vitally important goods, limited to the selected addresses. The constructor merges the
 * reload token and changes to Begin, End, VitallyImportantViewed and each address checkbox into
 * one stream. Each signal runs Build through RxQuery and pushes the result into Items. Load
 * replaces Addresses2 with one selectable wrapper per address.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using Caliburn.Micro;
using NHibernate;
using NHibernate.Linq;
using NPOI.HSSF.UserModel;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class UnpackReport : SlimScreen, IPrintable
	{
		public UnpackReport()
		{
			DisplayName = "Фасовочный журнал";
			End.Value = DateTime.Today;
			Begin.Value = DateTime.Today.AddDays(-7);
			Addresses2.Value = new List<Selectable<Address>>();

			// Each time Addresses2 is replaced, SelectMany subscribes to the Changed stream of
			// every item in the new list, so toggling one address reruns the query; a null list
			// contributes an empty stream.
			Observable.Merge(DbReloadToken,
				Begin.Changed(),
				End.Changed(),
				VitallyImportantViewed.Changed(),
				Addresses2.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, Build, ErrorHanding.None))
				.Subscribe(Items);
		}

		public override Task Load()
		{
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			return null;
		}

		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<bool> VitallyImportantViewed { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
		public NotifyValue<List<UnpackingLine>> Items { get; set; }

		public List<UnpackingLine> Build(IStatelessSession session)
		{
			// Adding a day to End makes the whole End day count: End = 10 March gives CloseDate <
			// 11 March 00:00, while Begin is compared strictly.
			var query = session.Query<UnpackingLine>()
				.Where(x => x.Doc.CloseDate > Begin.Value && x.Doc.CloseDate < End.Value.AddDays(1));

			if (!VitallyImportantViewed.Value) {
				query = query.Where(x => x.VitallyImportant == false);
			}

			var addresses = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
			// When every address is selected, no address filter is added; a partial selection
			// restricts rows to the chosen ids.
			if (addresses.Length != Addresses2.Value.Count)
				query = query.Where(x => addresses.Contains(x.Doc.Address.Id));

			var result = query.OrderBy(x => x.Doc.CloseDate)
				.ThenBy(x => x.Product)
				.ToList();
			return result;
		}
	}
}
