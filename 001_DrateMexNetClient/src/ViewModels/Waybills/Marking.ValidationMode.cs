/*
 * Declares a two-member enum nested inside the partial Marking screen, so code refers to it as
 * Marking.ValidationMode.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Controls;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.Views.Inventory;
using DrateMex.Net.Client.Views.Waybills;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using Action = System.Action;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public partial class Marking : SlimScreen, IBarcodeRawAware
	{
		public enum ValidationMode
		{
			/// <summary>
			/// Having no explicit values, this first member is 0, which makes it the value of any
			/// ValidationMode field left unassigned; NewSgtin is 1.
			/// </summary>
			ExistSgtin,
			NewSgtin
		}
	}
}
