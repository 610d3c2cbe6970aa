/*
 * Holds a named group together with First and Last integer bounds. The constructor only stores the
 * values it is given: it does not check that First is not greater than Last. The fields are public
 * and can be changed later.
 */
using System.Windows;
using System.Windows.Controls;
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
	public class ColumnGroup
	{
		public string Name;
		public int First;
		public int Last;

		public ColumnGroup(string name, int first, int last)
		{
			Name = name;
			First = first;
			Last = last;
		}
	}
}
