/*
 * Contract for a printable view model: whether printing is allowed, a menu of print items, a Print
 * call returning a PrintResult, and settable last operation and printer name.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using Common.Tools;
using log4net;
using NHibernate;
using NHibernate.Linq;
using PrintResult = DrateMex.Net.Client.Models.Results.PrintResult;

namespace DrateMex.Net.Client.ViewModels
{
	public interface IPrintable
	{
		bool CanPrint { get; }
		bool IsView { get; set; }
		ObservableCollection<object> PrintMenuItems { get; }
		PrintResult Print();
		string LastOperation { get; set; }
		string PrinterName { get; set; }
	}
}
