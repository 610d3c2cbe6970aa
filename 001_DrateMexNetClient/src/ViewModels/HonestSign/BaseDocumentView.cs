/*
 * Base view model for the HonestSign document screens: it keeps the client and window manager
 * given at construction and exposes session helpers that forward to Env.Current.Session. When the
 * view loads, OnViewLoaded calls the virtual Load, and a non-null task from it holds IsLoading up
 * until that task finishes. GetSubject turns a subject or branch id into display text.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using Caliburn.Micro;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
	public class BaseDocumentView : ViewAware
	{
		/// <summary>
		/// Set once in the constructor; GetSubject makes every lookup through it.
		/// </summary>
		protected IHsClient client;

		protected Task<T> Session<T>(Func<ISession, T> action)
		{
			return Env.Current.Session(action);
		}

		protected Task Session(Action<ISession> action)
		{
			return Env.Current.Session(action);
		}

		public Config.Caliburn.WindowManager Manager { get; }

		public AsyncOperationIndicator IsLoading { get; } = new AsyncOperationIndicator();

		public BaseDocumentView(IHsClient connect)
			: base(false)
		{
			this.InitFields();

			// The cast needs the registered IWindowManager to be the concrete Caliburn
			// WindowManager, or the constructor throws InvalidCastException.
			Manager = (Config.Caliburn.WindowManager)IoC.Get<IWindowManager>();

			client = connect;
		}

		/// <summary>
		/// A null or empty id returns null with no call. Otherwise a Guid-shaped id is looked up as
		/// a subject, and any other text as a branch (e.g. "A17" goes to GetBranch). An empty name
		/// and address yield the not-found message, an empty name yields the address alone, and any
		/// other case yields "name, address" even if the address is empty.
		/// </summary>
		protected async Task<string> GetSubject(string id)
		{
			if (string.IsNullOrEmpty(id))
				return null;
			string name = string.Empty;
			string address = string.Empty;

			if (Guid.TryParse(id, out var subjectId)) {
				var subj = await client.GetSubject(subjectId);

				name = subj?.Name;
				address = subj?.Address;
			}
			else {
				var branch = await client.GetBranch(id);

				name = branch?.Name;
				address = branch?.Address;
			}

			if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(address))
				return "По коду не найден";
			else if (string.IsNullOrEmpty(name))
				return address;
			else
				return name + ", " + address;
		}

		protected override void OnViewLoaded(object view)
		{
			base.OnViewLoaded(view);
			var task = Load();
			if (task != null) {
				// ContinueWith with no options also runs on a faulted or cancelled task, so the
				// level drops back even when Load fails.
				IsLoading.Level++;
				Util.LogResult(task.ContinueWith(x => IsLoading.Level--));
			}
		}

		/// <summary>
		/// Returning null means there is nothing to load, so OnViewLoaded leaves IsLoading
		/// unchanged.
		/// </summary>
		public virtual Task Load() => null;
	}
}
