/*
 * Searches other pharmacies by posting the trimmed term to the server and lists the results sorted
 * by retail cost, then by address. Warning shows either the short-term message or the empty-result
 * message. Load searches at once only when the constructor received a term, and PrintList previews
 * whatever list is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	/// <summary>
	/// Search of a product in the other pharmacies of the company (the server's "Stocks/Search"), cheapest first;
	/// the list can be printed for the customer.
	/// </summary>
	public class GlobalSearch : SlimScreenWithAddress
	{
		public GlobalSearch(string term = null)
		{
			DisplayName = "Поиск в других аптеках";
			SearchText.Value = term;
		}

		public NotifyValue<string> SearchText { get; set; }
		public NotifyValue<List<OnlineStock>> Items { get; set; }
		public NotifyValue<OnlineStock> CurrentItem { get; set; }
		public NotifyValue<string> Warning { get; set; }

		/// <summary>
		/// A blank term skips the search, so a screen opened without a term starts without a
		/// warning.
		/// </summary>
		public override Task Load() => String.IsNullOrWhiteSpace(SearchText.Value) ? Task.CompletedTask : Search();

		public async Task Search()
		{
			var term = SearchText.Value?.Trim();
			// For example, "  ab " trims to "ab", which is two characters: the warning is set, no
			// request goes out, and Items keeps its previous list.
			if (String.IsNullOrEmpty(term) || term.Length < 3) {
				Warning.Value = "Введите не менее трех символов";
				return;
			}
			Warning.Value = null;
			var client = await GetHttpClient();
			var items = await client.PostApi<List<OnlineStock>>("Stocks/Search", term, CloseCancellation.Token);
			// A null response becomes an empty list, and the check below then shows the "nothing
			// found" message.
			Items.Value = (items ?? new List<OnlineStock>()).OrderBy(x => x.RetailCost).ThenBy(x => x.Address).ToList();
			if (Items.Value.Count == 0)
				Warning.Value = "Ничего не найдено";
		}

		public Task PrintList()
		{
			return PreviewAsync(new GlobalSearchAvaliable(Items.Value ?? new List<OnlineStock>(), SearchText.Value,
				Address?.Name));
		}
	}
}
