using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Results;
using log4net;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
	/// <summary>
	/// Base of the screens that talk to the marking system (Честный знак): holds the connections,
	/// made and checked by InitValidate and closed with the screen, and opens or saves the
	/// documents it returns.
	/// </summary>
	public class BaseViewModel : SlimScreen
	{
		// Connections by certificate name.
		protected Dictionary<string, IHsClient> _connects = new Dictionary<string, IHsClient>();

		protected ILog log => Log;

		// Makes the connection of the certificate chosen in the settings and checks that the
		// marking system accepts it; false (the user is told why) when there is none.
		public async Task<bool> InitValidate()
		{
			CloseConnects();
			var settings = Settings?.Value;
			if (string.IsNullOrEmpty(settings?.HsCert)) {
				Manager.Warning("Не выбран сертификат для обмена с ИС Честный знак, укажите его в настройках");
				return false;
			}
			IHsClient connect = null;
			try {
				connect = new HsClient(settings, Log);
				await Task.Run(() => connect.Validate());
				_connects[connect.Name] = connect;
				return true;
			}
			catch (Exception e) {
				connect?.Dispose();
				Log.Error("Не удалось подключиться к ИС Честный знак", e);
				Manager.Warning(HsClient.HandleException(e));
				return false;
			}
		}

		// Connects before the screen lists anything.
		public override async Task Load()
		{
			await InitValidate();
		}

		// The connection that serves the address.
		public IHsClient GetConnect(Address address)
		{
			return _connects.Values.FirstOrDefault();
		}

		// Shows the document (or its receipt) as the marking system keeps it.
		public async Task Open(IHsClient connect, Guid id, bool ticket)
		{
			var file = await Download(connect, id, ticket, Path.GetTempPath());
			await ExecuteAsync(new OpenResult(file));
		}

		// Writes the document (or its receipt) to the documents folder and shows it there.
		public async Task Save(IHsClient connect, Guid id, bool ticket)
		{
			var file = await Download(connect, id, ticket, Path.Combine(Config.RootDir, "Честный знак"));
			await ExecuteAsync(new SelectResult(file));
		}

		public Task Open(Guid id, Address address, bool ticket = false)
		{
			return Open(GetConnect(address), id, ticket);
		}

		public Task Save(Guid id, Address address, bool ticket = false)
		{
			return Save(GetConnect(address), id, ticket);
		}

		private async Task<string> Download(IHsClient connect, Guid id, bool ticket, string dir)
		{
			if (connect == null)
				throw new EndUserException("Нет подключения к ИС Честный знак");
			var xml = await connect.GetDocument<string>(id, ticket, token: CloseCancellation.Token);
			if (string.IsNullOrEmpty(xml))
				throw new EndUserException(ticket ? "Квитанция по документу не найдена" : "Документ не найден");
			Directory.CreateDirectory(dir);
			var file = Path.Combine(dir, (ticket ? "ticket-" : "") + id + ".xml");
			File.WriteAllText(file, xml);
			return file;
		}

		protected override void OnDeactivate(bool close)
		{
			if (close)
				CloseConnects();
			base.OnDeactivate(close);
		}

		private void CloseConnects()
		{
			foreach (var connect in _connects.Values)
				connect.Dispose();
			_connects.Clear();
		}
	}
}
