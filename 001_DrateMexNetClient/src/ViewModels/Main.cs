using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// The main screen: the sections of the main menu, reached by the keyboard (the view turns key presses into
	/// EnteredKey): a digit opens the section of that number, a letter moves to the next section beginning with
	/// it, Enter or Space (" ") opens the current one. Beside them the news.
	/// </summary>
	public class Main : SlimScreen
	{
		public class Section
		{
			public Section(string key, string name, Action open)
			{
				Key = key;
				Name = name;
				Open = open;
			}

			public string Key { get; }
			public string Name { get; }
			public Action Open { get; }
		}

		public class News
		{
			public DateTime Date { get; set; }
			public string Text { get; set; }
		}

		public Main()
		{
			DisplayName = "Главная";
			Newses.Value = new List<News>();
			EnteredKey.Where(x => !string.IsNullOrEmpty(x)).Subscribe(Enter);
		}

		public NotifyValue<string> EnteredKey { get; set; }
		public NotifyValue<Section[]> Items { get; set; }
		public NotifyValue<Section> CurrentItem { get; set; }
		// The company's news; no source of them is known yet, the list stays empty.
		public NotifyValue<List<News>> Newses { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			BuildItems();
		}

		public override Task Load() => ProcessOldDocuments();

		/// <summary>
		/// The unposted documents of this copy older than the local settings keep them (returns to suppliers by their
		/// own cutoff, in days) are shown; the user posts them all, deletes them all or leaves them.
		/// </summary>
		public async Task ProcessOldDocuments()
		{
			var settings = LocalSettings?.Value;
			if (settings == null || Login?.ActiveApp == null)
				return;
			List<BaseDoc> docs;
			await using (var session = await OpenSessionAsync())
				docs = await BaseDoc.GetOldDocuments(session, Login, DateTime.Today.AddDays(-settings.DeleteNotPostOlderThan),
					DateTime.Today.AddDays(-settings.DeleteNotPostReturnDocOlderThan));
			if (docs.Count == 0)
				return;
			var dialog = new ProcessedOldDoc("Непроведенные документы",
				string.Join(Environment.NewLine, docs.Select(x => $"{x.DisplayName} {x}")),
				"Обнаружены непроведенные документы, срок хранения которых истек");
			await Dialog(dialog);
			// Отмена (or closing the dialog) leaves the documents as they are.
			if (!dialog.SpendDocs && !dialog.DeleteDocs)
				return;
			await using (var session = await OpenSessionAsync()) {
				foreach (var doc in docs) {
					var loaded = await BaseDoc.GetDocument(session, doc.GetDocType(), doc.Id);
					if (dialog.SpendDocs)
						await BaseDoc.PostDocument(loaded, session, Config, GQLClient, Login);
					else
						await BaseDoc.DeleteDocument(loaded, session, Config, Login, Settings.Value);
				}
				await session.Commit();
			}
		}

		private Section[] BuildItems()
		{
			if (Items.Value == null && Shell != null) {
				Items.Value = Shell.MainMenu()
					.Select((x, i) => new Section(i < 9 ? (i + 1).ToString() : "", x.Item1, x.Item2))
					.ToArray();
				CurrentItem.Value = Items.Value.FirstOrDefault();
			}
			return Items.Value ?? new Section[0];
		}

		private void Enter(string key)
		{
			// The view sets the same key again on each press: cleared, the next press is a change too.
			EnteredKey.Value = null;
			var items = BuildItems();
			if (key == " ") {
				CurrentItem.Value?.Open();
				return;
			}
			var byNumber = items.FirstOrDefault(x => x.Key == key);
			if (byNumber != null) {
				CurrentItem.Value = byNumber;
				byNumber.Open();
				return;
			}
			// Letters cycle through the sections that begin with them, starting after the current one.
			var start = Array.IndexOf(items, CurrentItem.Value) + 1;
			var next = items.Skip(start).Concat(items.Take(start))
				.FirstOrDefault(x => x.Name.StartsWith(key, StringComparison.CurrentCultureIgnoreCase));
			if (next != null)
				CurrentItem.Value = next;
		}

		public void EnterItem()
		{
			CurrentItem.Value?.Open();
		}
	}
}
