/*
 * Dialog for creating a writeoff document. It loads all writeoff reasons into Reasons and edits
 * the date separately. OK copies the date into the document once IsValid passes, creates the
 * document through Execute and closes with WasCancelled false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class CreateWriteoffDoc : SlimScreen, ICancelable
	{
		public CreateWriteoffDoc(WriteoffDoc doc)
		{
			Doc = doc;
			DocDate.Value = Doc.AccountingDate;

			DisplayName = "Создание документа списания";
			WasCancelled = true;
			RxQuery(s => s.Query<Writeoff2Reason>().ToArray()).Subscribe(Reasons);
		}

		public WriteoffDoc Doc { get; set; }
		public bool WasCancelled { get; private set; }
		public NotifyValue<Writeoff2Reason[]> Reasons { get; set; }
		public NotifyValue<DateTime> DocDate { get; set; }

		public async Task OK()
		{
			// An invalid document returns silently and leaves the dialog open.
			if (!IsValid(Doc))
			{
				return;
			}

			Doc.AccountingDate = DocDate.Value;
			await Execute(s => Doc.Create(s, App, Login, true));
			WasCancelled = false;
			TryClose();
		}
	}
}
