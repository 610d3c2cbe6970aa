/*
 * Gathers content elements in Parts and turns the first two into a one-row, two-column table with
 * automatic widths, applying the optional style. IsReady is true only when Parts holds exactly two
 * entries.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using Caliburn.Micro;
using NHibernate;
using NHibernate.Linq;
using Common.NHibernate;
using ReactiveUI;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Control = System.Windows.Controls.Control;

namespace DrateMex.Net.Client.Models.Print
{
	public class DocumentTemplate
	{
		public List<FrameworkContentElement> Parts = new List<FrameworkContentElement>();
		private Style tableStyle;

		public DocumentTemplate(Style tableStyle = null)
		{
			this.tableStyle = tableStyle;
		}

		/// <summary>
		/// Needs Parts[0] and Parts[1] to be Block instances. With fewer than two parts the indexer
		/// throws, and an element that is not a Block fails the cast. Any parts beyond the second
		/// are ignored.
		/// </summary>
		public Block ToBlock()
		{
			var table = new Table();
			table.Columns.Add(new TableColumn {
				Width = GridLength.Auto
			});
			table.Columns.Add(new TableColumn {
				Width = GridLength.Auto
			});
			var rowGroup = table.RowGroups;
			var group = new TableRowGroup();
			var rows = group.Rows;
			var row = new TableRow();
			row.Cells.Add(new TableCell((Block)Parts[0]));
			row.Cells.Add(new TableCell((Block)Parts[1]));
			rows.Add(row);
			rowGroup.Add(group);

			if (tableStyle != null)
				table.Style = tableStyle;
			return table;
		}

		public bool IsReady => Parts.Count == 2;
	}
}
