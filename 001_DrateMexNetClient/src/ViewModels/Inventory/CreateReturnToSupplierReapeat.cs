/*
 * Dialog that prepares a return document to be uploaded again. The constructor prefills the
 * receiver id from the document's lines and offers two scheme labels. OnInitialize fetches the
 * user's address identifiers over GraphQL. OK checks that a scheme and an identifier are chosen,
 * writes them into the document, clears HsDocumentId, resets the sending state in a committed
 * session and closes. WasCancelled starts true and becomes false only at the end of a successful
 * OK.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using GraphQL;
using GraphQL.Client;
using Newtonsoft.Json;

namespace  DrateMex.Net.Client.ViewModels.Inventory
{
	public class CreateReturnToSupplierReapeat : SlimScreen, ICancelable
	{
		public CreateReturnToSupplierReapeat(ReturnDoc doc, GQLClient gqlClient)
		{
			Doc = doc;
			DisplayName = "Формирование схемы для выгрузки в ИС Честный знак";
			WasCancelled = true;
			// The receiver id comes from the first line whose Stock and Stock.ShipperId are both
			// set; if no line has one, it stays null.
			SupplierId.Value = doc.Lines.Where(i => i.Stock != null && i.Stock.ShipperId != null)
				.Select(i => i.Stock)
				.FirstOrDefault()?.ShipperId;
			// OK compares the chosen label with the first string literally, so editing that label
			// changes which choice maps to 415.
			Shemas.Value = new []
			{
				"Схема 415",
				"Схема 417 (возврат забраковки)"
			};
			GqlClient = gqlClient;
		}

		protected override async void OnInitialize()
		{
			// The query result replaces the whole list held in AddressesHonestSign.
			var addressesHonestSign = await GetAddressesHonestSign(Doc.UserId.Value);
			AddressesHonestSign.Value = addressesHonestSign.ToArray();
		}

		public ReturnDoc Doc { get; set; }
		public bool WasCancelled { get; private set; }
		public NotifyValue<string> SupplierId { get; set; }
		public NotifyValue<string[]> AddressesHonestSign { get; set; }

		public NotifyValue<string> CurrentAddressesHonestSign { get; set; }
		public NotifyValue<string> CurrentShema { get; set; }
		public NotifyValue<string[]> Shemas { get; set; }

		public GQLClient GqlClient { get; set; }


		public async Task OK()
		{
			if (!CurrentShema.HasValue)
			{
				Manager.Warning("Выберете тип возврата");
				return;
			}

			if (!CurrentAddressesHonestSign.HasValue)
			{
				Manager.Warning("Выберете Идентификатор места деятельности Аптеки");
				return;
			}

			// Any value other than exactly "Схема 415" maps to 417; for example "Схема 417
			// (возврат забраковки)" gives 417.
			Doc.NumberShemaReturn = CurrentShema.Value == "Схема 415" ? 415 : 417;
			Doc.EditedReceiverId = SupplierId.Value;
			Doc.EditedSubjectId = CurrentAddressesHonestSign.Value;
			Doc.HsDocumentId = null;

			await using (var session = await OpenSessionAsync())
			{
				// The dialog is marked not cancelled and closed only after this commit completes;
				// an exception here leaves WasCancelled true.
				await Doc.ResetSendingHS(session);
				await session.Commit();
			}

			Manager.Warning("Документ к выгрузке сформирован, " +
			                "для отправки данных в Честный Знак, выгрузите данные на форме \"Активный обмен с ИС Честный знак");
			WasCancelled = false;
			TryClose();
		}

		private async Task<List<string>> GetAddressesHonestSign(uint userId)
		{
			var request = new GraphQLRequest
			{
				Query = @"
query addressesHonestSign($userId : Int!)
{
  addressesHonestSign(userId: $userId)
}
",
				Variables = new { userId }
			};

			// The query uses CloseCancellation, so closing the dialog cancels a request still in
			// flight.
			var response = await GqlClient.GraphQLQuery<GetAddressesHonestSignResponse>(request, CloseCancellation.Token);

			return response.addressesHonestSign;
		}

		/// <summary>
		/// Mirrors the response shape; the property name must match the GraphQL field
		/// addressesHonestSign for deserialization.
		/// </summary>
		private class GetAddressesHonestSignResponse
		{
			public List<string> addressesHonestSign { get; set; }
		}
	}
}
