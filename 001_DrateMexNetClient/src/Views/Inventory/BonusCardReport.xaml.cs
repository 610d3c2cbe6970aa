/*
 * Code-behind for the bonus card report view. The constructor only loads the XAML-defined layout,
 * and no event wiring or other logic lives here.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using ReactiveUI;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class BonusCardReport : UserControl
	{
		public BonusCardReport()
		{
			InitializeComponent();
		}
	}
}
