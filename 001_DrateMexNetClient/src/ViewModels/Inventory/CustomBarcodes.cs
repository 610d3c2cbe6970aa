/*
 * Shows the user's custom barcodes, filtered by the ticked addresses and a search term, and lets
 * the user add, hide, print and scan them. Load fills Addresses2, and OnInitialize wires three
 * triggers that each rerun LoadData and push the list into Items: the reload token, a change on
 * any address wrapper, and a new search term. A change to Items then selects the first row as
 * CurrentItem, which drives CanDelete. Create and an unknown scanned barcode open the add dialog,
 * and then call Update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using Common.Tools;
using Dapper;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class CustomBarcodes : SlimScreen, IPrintable, IBarcodeAware
	{
		public CustomBarcodes()
		{
			SelectedItems = new List<CustomBarcode>();
			SearchBehavior = new SearchBehavior(this, 3);
			DisplayName = "Пользовательские штрихкоды";
		}

		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
		public NotifyValue<List<CustomBarcode>> Items { get; set; }
		public NotifyValue<CustomBarcode> CurrentItem { get; set; }
		public List<CustomBarcode> SelectedItems { get; set; }
		public SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<bool> CanCreate { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }

		public override Task Load()
		{
			// Each address is wrapped so it can be ticked, and assigning a new list makes
			// OnInitialize subscribe to that list's property changes.
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			return base.Load();
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			// Write permission is read once, so CanDelete is true only when a row is current and
			// this flag was set.
			var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanCreate.Value = canWrite;

			CurrentItem.Subscribe(x => {
				CanDelete.Value = x != null && canWrite;
			});

			// A null address list gives an empty stream, so the reload token and the search term
			// keep working before Load runs.
			Observable.Merge(
					DbReloadToken,
					Addresses2.SelectMany(x => x?.Select(p => RxHelper.Changed(p)).Merge()
						?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()),
					SearchBehavior.ActiveSearchTerm.Cast<object>())
				.SelectMany(_ => RxQuery(LoadData))
				.Subscribe(Items, CloseCancellation.Token);

			// The 30 ms throttle means that after a burst of reloads only the last list selects a
			// row. A null or empty list leaves CurrentItem null.
			Items.Throttle(TimeSpan.FromMilliseconds(30), UiScheduler)
				.Subscribe(x => {
					CurrentItem.Value = x?.FirstOrDefault();
				});
		}

		public List<CustomBarcode> LoadData(IStatelessSession s)
		{
			var where = new List<string>();
			var addresses = new uint[0];
			//пустой список адресов == нет фильтра
			if (Addresses2.Value != null && Addresses2.Value.Count > 0) {
				// If addresses exist but none is ticked, " false = 1" matches nothing. For
				// example, with three addresses and none ticked the list is empty, and with two
				// ticked Dapper expands @addresses into their two ids.
				addresses = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
				if (addresses.Length == 0) {
					where.Add(" false = 1");
				}
				else {
					where.Add("cb.AddressId in @addresses");
				}
			}

			var term = SearchBehavior.ActiveSearchTerm.Value;
			// The term is wrapped as %term%, so "12" matches any name or barcode containing "12".
			if (!String.IsNullOrEmpty(term)) {
				where.Add(" (cb.name like @term or cb.Barcode like @term) ");
			}
			// Every clause follows "cb.Hidden = 0" and is joined with " and ", so hidden rows
			// never appear.
			var sql = @"
Select * from CustomBarcodes cb
 left join addresses a on a.id = cb.AddressId " +
  @" where  cb.Hidden = 0 " + (where.Count > 0 ? " and " : "") + where.Implode(" and ") + @" order by cb.name ";

			// Dapper maps each row to a barcode and its joined address, and the callback attaches
			// the address to the barcode.
			var result = s.Connection.Query<CustomBarcode, Address, CustomBarcode>(sql,
					(d, a) => {
						d.Address = a;
						return d;
					}, new { addresses, term = $"%{term}%" })
				.ToList();
			return result;
		}

		public IEnumerable<IResult> Create()
		{
			// With no addresses the dialog never opens.
			if (Addresses.Length == 0) {
				yield break;
			}
			var v = new AddCustomBarcode();
			yield return new DialogResult(v);
			Update();
		}

		public async Task Delete()
		{
			// CurrentItem only gates the action; the rows that get hidden are those in
			// SelectedItems.
			if (CurrentItem.Value == null)
				return;
			if (!Confirm("Установить пометку удаления?"))
				return;

			await Execute(s => {
				foreach (var cb in SelectedItems) {
					// Hide marks the row rather than removing it, and LoadData then filters it
					// out.
					cb.Hide();
					s.Update(cb);
				}
			});

			Update();
		}

		private IList<TagPrintable> PrintableLines()
		{
			var res = new List<TagPrintable>();
			var selectedAddresses = Addresses2.Value.Where(x => x.IsSelected)
				.Select(x => x.Item.Id)
				.ToArray();
			// First throws unless some waybill settings belong to a ticked address.
			var waybillSettings = Settings.Value.Waybills
				.First(y => selectedAddresses.Contains(y.BelongsToAddress.Id));
			// Ticked rows take precedence, then the current row. With neither, the list is empty.
			if (Items.Value.Where(x => x.Selected).Count() > 0) {
				return Items.Value.Where(x => x.Selected)
					.Select(x => new TagPrintable {
						Product = x.Name,
						ClientName = waybillSettings.Name,
						AddressName = waybillSettings.Address,
						Barcode = x.Barcode,
						BarcodeCopyCount = 1,
						DocumentDate = DateTime.Now,
						Selected = true,
						CatalogGuidId = x.CatalogGuidId
					}).ToList();
			}
			else if (CurrentItem.Value != null) {
				res.Add(new TagPrintable {
					Product = CurrentItem.Value.Name,
					ClientName = waybillSettings.Name,
					AddressName = waybillSettings.Address,
					Barcode = CurrentItem.Value.Barcode,
					BarcodeCopyCount = 1,
					DocumentDate = DateTime.Now,
					Selected = true,
					CatalogGuidId = CurrentItem.Value.CatalogGuidId
				});
			}
			return res.ToList();
		}

		public override PrintResult Print()
		{
			var document = new BarcodeDocument(PrintableLines());
			var iter = Preview(DisplayName, document);
			// The preview runs as a coroutine, so Print returns null at once.
			Coroutine.BeginExecute(iter.GetEnumerator());
			return null;
		}

		void IBarcodeAware.BarcodeScanned(string barcode)
		{
			ViewModelHelper.ProcessResult(BarcodeScanned(barcode));
		}

		public IEnumerable<IResult> BarcodeScanned(string barcode)
		{
			// The lookup blocks on .Result. A known, visible barcode becomes the search term,
			// which reloads the list filtered to it.
			var cb = Env.Query(s => s.Query<CustomBarcode>()
				.Where(x => x.Barcode == barcode && !x.Hidden)
				.FirstOrDefault())
				.Result;
			if (cb != null) {
				SearchBehavior.ActiveSearchTerm.Value = barcode;
			}
			else {
				// The add dialog opens with the scanned barcode already filled in.
				var v = new AddCustomBarcode(barcode);
				yield return new DialogResult(v);
				Update();
			}
		}
	}
}
