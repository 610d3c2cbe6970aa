/*
 * Screen showing one unpacking document and its lines. Load queries by the stored id, fetching the
 * document with its address and the lines with their destination stock. Marking opens a dialog for
 * the loaded document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Waybills;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class EditUnpackingDoc : SlimScreen
	{
		private Guid id;

		public EditUnpackingDoc(Guid id)
		{
			DisplayName = "Детализация распаковки";
			this.id = id;
		}

		public NotifyValue<UnpackingDoc> Doc { get; set; }
		public NotifyValue<IList<UnpackingLine>> Lines { get; set; }
		public NotifyValue<UnpackingLine> CurrentLine { get; set; }

		public override async Task Load()
		{
			// First throws if no document has this id, so Load fails rather than leaving Doc
			// empty.
			Doc.Value = await Query(
				s => s.Query<UnpackingDoc>().Fetch(x => x.Address)
				.First(x => x.Id == id));
			Lines.Value = await Query(
				x => x.Query<UnpackingLine>()
				.Fetch(y => y.DstStock)
				.Where(y => y.Doc.Id == id)
				.ToList()
				.ToObservableCollection());
		}

		public async Task Marking()
		{
			// Relies on Load having filled Doc first.
			await Dialog(new Marking(Doc.Value, false, false), false, true);
		}
	}
}
