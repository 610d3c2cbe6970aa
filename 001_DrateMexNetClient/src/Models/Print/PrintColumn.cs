/*
 * Describes one printed column by its name, its width and how many columns it spans, one unless
 * stated. The header and cell styles stay null until a caller sets them.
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
	public class PrintColumn
	{
		public int ColSpan;
		public string Name;
		public int Width;
		public Style HeaderStyle;
		public Style CellStyle;

		public PrintColumn(string name, int width, int colSpan = 1)
		{
			Name = name;
			Width = width;
			ColSpan = colSpan;
		}
	}
}
