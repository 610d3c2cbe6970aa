/*
 * Wraps a FlowDocument that already exists as a BaseDocument with no header and no footer. The
 * flags are set after Configure, so they replace any values Configure assigns to them. BuildDoc is
 * empty, so the content is the supplied document as it stands.
 */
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
	public class DefaultDocument : BaseDocument
	{
		public DefaultDocument(FlowDocument doc)
		{
			this.doc = doc;
			Configure();
			PrintHeader = false;
			PrintFooter = false;
		}

		protected override void BuildDoc()
		{
		}
	}
}
