/*
 * Dialog for creating a custom barcode bound to a catalog entry that the user picks through a
 * throttled search box. The search and the OK enablement are wired in the parameterless
 * constructor, which the barcode-taking constructor chains to. On OK, a supplied barcode string is
 * stored as is; without one, a numeric value is derived per address from the existing maximum. The
 * record is then inserted and the dialog closes with WasCancelled false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using Common.Tools;
using Dapper;
using NHibernate;
using NHibernate.Linq;
using Microsoft.Win32;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class AddCustomBarcode : SlimScreen, ICancelable
	{
		/// <summary>
		/// When this is null or empty, OK generates a numeric barcode value instead of using this
		/// text.
		/// </summary>
		string Barcode;
		public bool WasCancelled { get; private set; }

		public NotifyValue<List<Catalog>> Catalogs { get; set; }
		public NotifyValue<Catalog> CurrentCatalog { get; set; }
		public NotifyValue<string> CatalogTerm { get; set; }
		public NotifyValue<bool> IsOkEnabled { get; set; }
		public NotifyValue<Address> Address { get; set; }

		public AddCustomBarcode()
		{
			DisplayName = "Добавление ШК";
			WasCancelled = true;
			IsOkEnabled.Value = false;
			CurrentCatalog.Changed()
				.Subscribe(_ => { IsOkEnabled.Value = IsValid(); });
			Catalogs = CatalogTerm.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Select(t => RxQuery(s => {
					// Skips the search when the term equals the full name of the selected catalog,
					// so picking an entry keeps the current list.
					if (CurrentCatalog.Value?.FullName == t) {
						return Catalogs.Value;
					}
					t = t?.Trim();
					return Catalog.Search(s, t);
				}))
				.Switch()
				.ToValue(CloseCancellation);
		}

		public AddCustomBarcode(string barcode) : this()
		{
			Barcode = barcode;
		}

		public static List<T> SortByScore<T>(List<T> items, Func<T, string> select, string term)
		{
			if (string.IsNullOrWhiteSpace(term))
				return items.OrderBy(select).ToList();

			// Ranks items by the position of the first word. For term "ab cd", names "xab", "abc"
			// and "q" score 1, 0 and -1, so "q" (no match) sorts first, then "abc", then "xab".
			var firstWord = term.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries)[0];
			return items
				.OrderBy(x => select(x).IndexOf(firstWord, StringComparison.CurrentCultureIgnoreCase))
				.ThenBy(select)
				.ToList();
		}

		public override Task Load()
		{
			Address.Value = Addresses.FirstOrDefault();
			return null;
		}

		public async void OK()
		{
			if (!IsValid()) {
				return;
			}

			CustomBarcode customBarcode;
			if (string.IsNullOrEmpty(Barcode)) {
				ulong maxbarcodevalue = 0;

				// If the address has no custom barcodes yet, the value starts at 0 and becomes 1;
				// otherwise an existing maximum of 41 yields 42.
				var AnyExist = await Query(s => s.Query<CustomBarcode>().Where(x => x.Address.Id == Address.Value.Id).FirstOrDefault());

				if (AnyExist != null)
				{
					maxbarcodevalue = await Query(s => s.Query<CustomBarcode>().Where(x => x.Address.Id == Address.Value.Id).Max(x => x.BarcodeValue));
				}

				customBarcode = new CustomBarcode(Address,
					++maxbarcodevalue,
					CurrentCatalog.Value.GuidId,
					null,
					CurrentCatalog.Value.FullName);
			}
			else {
				customBarcode = new CustomBarcode(Address,
					CurrentCatalog.Value.GuidId,
					null,
					CurrentCatalog.Value.FullName,
					Barcode);
			}

			await Execute(s => s.Insert(customBarcode));
			WasCancelled = false;
			TryClose();
		}

		bool IsValid()
		{
			if (CurrentCatalog.Value == null) {
				return false;
			}
			return true;
		}
	}
}
