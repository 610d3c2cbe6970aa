using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Before posting shipping invoices: checks that each has an external number and that no other
	/// invoice of its address (nor another one being posted) carries the same number. The first
	/// document failing the check is reported in NotFreeExternalNumberdoc, so the caller opens it
	/// for editing. Closing without OK leaves WasCancelled true.
	/// </summary>
	public class CheckNumberData : SlimScreen, ICancelable
	{
		private readonly List<ShippingDoc> docs;

		// The API client is kept for the server-side check; the local database is checked here.
		public CheckNumberData(List<ShippingDoc> docs, GQLClient gqlClient)
		{
			DisplayName = "Проверка внешних номеров документов";
			this.docs = docs;
			WasCancelled = true;
		}

		public bool WasCancelled { get; private set; }
		public Guid? NotFreeExternalNumberdoc { get; private set; }

		public async Task OK()
		{
			var ids = docs.Select(x => x.Id).ToArray();
			var numbers = docs.Select(x => x.ExternalNumberdoc).Where(x => !string.IsNullOrEmpty(x)).ToArray();
			var saved = await Query(s => s.Query<ShippingDoc>()
				.Where(x => !x.Hidden && numbers.Contains(x.ExternalNumberdoc) && !ids.Contains(x.Id))
				.Select(x => new { x.Id, x.NumberDoc, x.ExternalNumberdoc, AddressId = (uint?)x.Address.Id })
				.ToList());
			var all = saved.Concat(docs.Select(x => new { x.Id, x.NumberDoc, x.ExternalNumberdoc, AddressId = x.Address?.Id })).ToArray();
			foreach (var doc in docs) {
				var error = string.IsNullOrEmpty(doc.ExternalNumberdoc)
					? $"Необходимо указать Внешний номер документа {doc.NumberDoc}"
					: null;
				var other = all.FirstOrDefault(x => x.Id != doc.Id && x.AddressId == doc.Address?.Id
					&& x.ExternalNumberdoc == doc.ExternalNumberdoc);
				if (error == null && other != null)
					error = $"Внешний номер {doc.ExternalNumberdoc} документа {doc.NumberDoc} уже использован в документе {other.NumberDoc}";
				if (error != null) {
					Manager.Warning(error);
					NotFreeExternalNumberdoc = doc.Id;
					break;
				}
			}
			WasCancelled = false;
			TryClose();
		}
	}
}
