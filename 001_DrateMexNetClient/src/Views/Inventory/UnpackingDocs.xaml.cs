/*
 * Lists unpacking documents and applies the UnpackingDoc row styles and legend to the grid from
 * the application's resources.
 */
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	/// <summary>
	/// Логика взаимодействия для UnpackingDocs.xaml
	/// </summary>
	public partial class UnpackingDocs : UserControl
	{
		public UnpackingDocs()
		{
			InitializeComponent();
			// This must follow InitializeComponent, because the Items and Legend fields are only
			// assigned by that call.
			ApplyStyles();
		}

		public void ApplyStyles()
		{
			StyleHelper.ApplyStyles(typeof(UnpackingDoc), Items, Application.Current.Resources, Legend);
		}
	}
}
