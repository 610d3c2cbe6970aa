/*
 * Dialog for creating a shipping document. The constructor wires SelectedAddress and
 * SelectedAvailableAddress to write straight into Doc. A non-null source address starts a GraphQL
 * fetch of allowed destination ids, which are then loaded as local Address rows into
 * AvailableAddresses. A non-null destination starts a check that warns when the server reports a
 * single legal entity. OK validates, clears the destination kind that is not in use, may open
 * EditCompany to fill missing receiver data, then creates the document in a session and flags the
 * change. WasCancelled becomes false only after that succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using GraphQL;
using GraphQL.Client;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class CreateShippingDoc : SlimScreen, ICancelable
	{
		public CreateShippingDoc(GQLClient gqlClient, ShippingDoc doc)
		{
			Doc = doc;
			// DocDate is edited on its own and copied into Doc.AccountingDate only in OK, so
			// cancelling leaves the document's date unchanged.
			DocDate.Value = Doc.AccountingDate;

			DisplayName = "Создание документа Расходная накладная";
			WasCancelled = true;
			IsShipToCompany.Value = true;

			SelectedAddress.Value = Doc.Address;

			RxQuery(s => s.Query<Company>().Where(x => !x.Hidden).ToArray())
				.Subscribe(x => Companies.Reset(x));

			// Each selection is written to Doc.Address at once; a null selection skips the reload,
			// so the previous AvailableAddresses stay listed.
			SelectedAddress.Subscribe(x =>
			{
				Doc.Address = x;

				if (x != null)
				{
					UpdateAvailableAddresses(gqlClient, x.Id);
				}
			});

			// Doc.ShipToAddress follows every selection, including null.
			SelectedAvailableAddress.Subscribe(x =>
			{
				Doc.ShipToAddress = x;

				if (x != null)
				{
					CheckIsSingleLegalEntity(gqlClient, x.Id);
				}
			});
		}

		public NotifyValue<Address> SelectedAddress { get; set; }
		public NotifyValue<Address> SelectedAvailableAddress { get; set; }

		public ShippingDoc Doc { get; set; }
		public bool WasCancelled { get; private set; }
		public NotifyValue<bool> IsShipToCompany { get; set; }
		public NotifyValue<bool> IsShipToAddress { get; set; }
		public NotifyValue<DateTime> DocDate { get; set; }

		public ReactiveCollection<Company> Companies { get; set; }
			= new ReactiveCollection<Company>();

		public ReactiveCollection<Address> AvailableAddresses { get; set; }
			= new ReactiveCollection<Address>();

		public async Task OK()
		{
			var error = GetValidationError();
			if (!string.IsNullOrEmpty(error))
			{
				Manager.Warning(error);
				return;
			}

			// IsShipToAddress is checked first, so it wins if both flags are true; nulling the
			// other target leaves the document with only one destination.
			if (IsShipToAddress)
			{
				Doc.ShipTo = null;
			}
			else if (IsShipToCompany)
			{
				Doc.ShipToAddress = null;

				// ShipTo is non-null here because GetValidationError already rejected a null
				// company. A company with an empty ShipperId and WriteoffSgtin false opens
				// EditCompany; cancelling it stops OK without saving, otherwise OK goes on without
				// re-checking these fields.
				if (string.IsNullOrEmpty(Doc.ShipTo.ShipperId) && !Doc.ShipTo.WriteoffSgtin)
				{
					Manager.Warning(
						"Укажите идентификатор клиента для отправки в Честный Знак в строке 'Идентификатор контрагента в ИС Честный Знак (415 схема)' или отметьте строку 'Передать товар контрагенту с выводом КИЗ (кодов маркировки) из оборота (441 схема)'");

					var dlg = new EditCompany(Doc.ShipTo.Id);
					await Dialog(dlg, false, false);

					if (dlg.WasCancelled)
					{
						Manager.Warning("Не указаны обязательные реквизиты для ИС Честный знак!");
						return;
					}
				}
			}

			Doc.AccountingDate = DocDate.Value;
			// NotifyDbChanged runs only after the session work has completed.
			await Session(s => Doc.CreateInsideClient(s, App, Login));
			NotifyDbChanged(typeof(ShippingDoc));

			WasCancelled = false;
			TryClose();
		}

		public async Task Add()
		{
			var dialog = new EditCompany();
			await Dialog(dialog, false, false);
			Companies.Add(dialog.Item.Value);
			Doc.ShipTo = dialog.Item.Value;
		}

		/// <summary>
		/// Checks run in order and only the first failing message is returned; null means valid.
		/// With Doc.Address null, the address message comes back even if the date is also wrong.
		/// </summary>
		public string GetValidationError()
		{
			if (Doc.Address == null)
			{
				return "Поле 'Адрес' должно быть заполнено";
			}

			if (IsShipToAddress && Doc.ShipToAddress == null)
			{
				return "Поле 'Адрес клиента' должно быть заполнено";
			}

			if (IsShipToCompany && Doc.ShipTo == null)
			{
				return "Поле 'Контрагент' должно быть заполнено";
			}

			// Reached when neither flag is set and both destinations are empty.
			if (Doc.ShipTo == null && Doc.ShipToAddress == null)
			{
				return "Одно из полей 'Контрагент' либо 'Адрес клиента' должно быть заполнено";
			}

			// Compares against the date part of Doc.Date, so a document created at 15:30 still
			// accepts a DocDate of that day at midnight.
			if (DocDate.Value < Doc.Date.Date)
			{
				return "Поле 'Дата документа' должно быть не меньше даты создания";
			}

			return null;
		}

		/// <summary>
		/// The server returns only ids; matching Address rows come from the local database, so an
		/// id with no local row does not appear in the list.
		/// </summary>
		private async void UpdateAvailableAddresses(GQLClient gqlClient, uint addressId)
		{
			var result = await GetAvailableAddresses(gqlClient, addressId);

			await using (var session = await OpenSessionAsync())
			{
				var availableAddresses = await session.Query<Address>().Where(x => result.Contains(x.Id))
					.ToList();
				await session.Commit();

				AvailableAddresses.Reset(availableAddresses);
			}
		}

		private async void CheckIsSingleLegalEntity(GQLClient gqlClient, uint addressId)
		{
			var isSingle = await GetIsSingleLegalEntity(gqlClient, addressId);

			// Only a warning: the selection is kept and OK is not blocked.
			if (!isSingle)
			{
				return;
			}

			Manager.Warning("Для перемещения товаров воспользуйтесь функционалом Расходные документы - Внутреннее перемещение");
		}

		private async Task<List<uint>> GetAvailableAddresses(GQLClient gqlClient, uint addressId)
		{
			var request = new GraphQLRequest
			{
				Query = GQLClient.GetQuery("AvailableAddressesOfShippingDoc"),
				Variables = new { addressId }
			};
			var response = await gqlClient.GraphQLQuery<AddressesResultResponse>(request, CloseCancellation.Token);
			return response
				.AvailableAddressesOfShippingDoc.Addresses
				.Select(x => (uint)x)
				.ToList();
		}

		private async Task<bool> GetIsSingleLegalEntity(GQLClient gqlClient, uint addressId)
		{
			var request = new GraphQLRequest
			{
				Query = GQLClient.GetQuery("IsSingleLegalEntity"),
				Variables = new { addressId }
			};

			var response = await gqlClient.GraphQLQuery<IsSingleLegalEntityResultResponse>(request,
				CloseCancellation.Token);

			return response.IsSingleLegalEntity.IsSingle;
		}

		/// <summary>
		/// These classes mirror the GraphQL response shapes; property names must match the returned
		/// fields.
		/// </summary>
		private class AddressesResult
		{
			public List<int> Addresses { get; set; }
		}

		private class AddressesResultResponse
		{
			public AddressesResult AvailableAddressesOfShippingDoc { get; set; }
		}

		private class IsSingleLegalEntityResult
		{
			public bool IsSingle { get; set; }
		}

		private class IsSingleLegalEntityResultResponse
		{
			public IsSingleLegalEntityResult IsSingleLegalEntity { get; set; }
		}
	}
}
