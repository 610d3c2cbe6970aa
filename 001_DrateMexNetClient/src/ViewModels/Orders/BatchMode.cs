/*
 * Batch processing modes: normal, saving unordered items, or reloading them; Normal is zero, the
 * default.
 */
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using Caliburn.Micro;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI.Fody.Helpers;
using ILog = log4net.ILog;
using LogManager = log4net.LogManager;

namespace DrateMex.Net.Client.ViewModels.Orders
{
	public enum BatchMode
	{
		Normal,
		SaveUnordered,
		ReloadUnordered
	}
}
