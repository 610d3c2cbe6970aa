/*
 * Contract for an application screen: environment, app, addresses, settings, shell and window
 * manager, plus a result sink and disposables tied to its lifetime.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Windows.Controls;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Caliburn.Micro;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Client.ViewModels
{
	public interface IAppScreen
	{
		Env Env { get; set; }
		Models.App App { get; }
		Address[] Addresses { get; }
		NotifyValue<Settings> Settings { get; }
		ShellViewModel Shell { get; }
		/// <summary>
		/// An Rx Subject, so a screen can push IResult values to whoever subscribes.
		/// </summary>
		Subject<IResult> ResultsSink { get; }
		/// <summary>
		/// Disposing it cancels its token; OnCloseDisposable disposes every item added to it.
		/// </summary>
		CancellationDisposable CloseCancellation { get; }
		CompositeDisposable OnCloseDisposable { get; }
		ObservableCollection<MenuItem> ExportItems { get; }
		WindowManager Manager { get; }

		void ResetView(DataGrid associatedObject);
		object[] GetRebuildArgs();
	}

	/// <summary>
	/// Exposes only the current address.
	/// </summary>
	public interface IHasCurrentAddress
	{
		Address Address { get; }
	}
}
