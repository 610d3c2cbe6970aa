/*
 * Code-behind for the bookkeeping report view, whose constructor only loads the XAML layout.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class BookkeepingReport
	{
		public BookkeepingReport()
		{
			InitializeComponent();
		}
	}
}
