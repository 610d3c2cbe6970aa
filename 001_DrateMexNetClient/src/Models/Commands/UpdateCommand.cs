using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Common.Tools;
using Dapper;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Commands
{
	/// <summary>
	/// The update from the server: a newer program (unpacked to RootDir\updated for the updater, the result is then
	/// UpdatePending), and the full data of the workstation in the import format of the sync, after which the
	/// background sync carries on from the server's timestamp.
	/// </summary>
	public class UpdateCommand : RemoteCommand
	{
		public ImportCommand.ImportItem[] ImportedTables { get; private set; }

		public override UpdateResult Execute()
		{
			Config.SyncLock.Wait(Token);
			try {
				Settings = Settings ?? Session.Query<Settings>().FirstOrDefault();
				LocalSettings = LocalSettings ?? Session.Query<LocalSettings>().FirstOrDefault() ?? new LocalSettings();
				var request = new UpdateRequest(typeof(UpdateCommand).Assembly.GetName().Version.ToString(),
					LocalSettings.MaxHistoryDepthInMonths);
				// The data come also with a newer program: its update installs at the next start, after sign-in.
				var pending = LoadBin(request);
				var result = LoadData(request);
				return pending ? UpdateResult.UpdatePending : result;
			}
			finally {
				Config.SyncLock.Release();
			}
		}

		// 204: the program is current; else a zip with Updater.exe and version.txt. Not while an inventory is open.
		private bool LoadBin(UpdateRequest request)
		{
			using (var stateless = AppBootstrapper.NHibernate.Factory.OpenStatelessSession(Session.Connection)) {
				if (!BinHelper.IsUpdateEnabled(stateless)) {
					Log.Info("Обновление программы отложено до закрытия инвентаризации");
					return false;
				}
			}
			ConfigureHttp(UrlType.LongRequest);
			var (response, _) = Wait("Update/Bin", Client.PostAsJsonAsync("Update/Bin", request, Token)).GetAwaiter().GetResult();
			using (response) {
				if (response.StatusCode == HttpStatusCode.NoContent)
					return false;
				CheckResult(response).GetAwaiter().GetResult();
				BinHelper.DownloadUpdate(Cleaner, response, Path.Combine(Config.RootDir, "updated")).GetAwaiter().GetResult();
			}
			Log.Info("Получено обновление программы");
			return true;
		}

		// 204: nothing to load; else a zip of tables and server-timestamp, as the answer of a sync.
		private UpdateResult LoadData(UpdateRequest request)
		{
			ConfigureHttp(UrlType.LongRequest);
			var dir = Cleaner.RandomDir();
			var (response, _) = Wait("Update/Data", Client.PostAsJsonAsync("Update/Data", request, Token)).GetAwaiter().GetResult();
			using (response) {
				if (response.StatusCode == HttpStatusCode.NoContent)
					return UpdateResult.NotReload;
				CheckResult(response).GetAwaiter().GetResult();
				using (var file = File.Open(Cleaner.TmpFile(), FileMode.Open)) {
					response.Content.CopyToAsync(file).Wait();
					file.Position = 0;
					using (var zip = ZipFile.Read(file))
						zip.ExtractAll(dir, ExtractExistingFileAction.OverwriteSilently);
				}
			}

			using (var transaction = Session.BeginTransaction()) {
				var items = ImportCommand.ImportItem.GetDbData(dir);
				// Settings holds one row: the copy's from the server replaces the default of a fresh install, with its
				// child rows; a row changed here and not sent yet stays.
				var settings = items.FirstOrDefault(x => x.TableName.Equals("Settings", StringComparison.OrdinalIgnoreCase));
				if (settings != null) {
					var ids = settings.Read().Rows.Cast<DataRow>().Select(x => x["Id"].ToString()).ToArray();
					foreach (var table in new[] { "WaybillSettings", "PriceTagSettings", "MarkupConfigs" })
						Session.Connection.Execute($"delete from {table} where SettingsId in (select Id from Settings where IsNew = 0 and Id not in @ids)", new { ids });
					Session.Connection.Execute("delete from Settings where IsNew = 0 and Id not in @ids", new { ids });
				}
				Configure(new ImportCommand(items, Login)).Import();
				LocalSettings.LastUpdate = SystemTime2.Now();
				LocalSettings.LastSync = SystemTime2.Now();
				LocalSettings.ServerLastSync = DateTime.Parse(File.ReadAllText(Path.Combine(dir, "server-timestamp")));
				// The full answer replaces the chain of sync exchanges: the next sync asks from the timestamp.
				LocalSettings.ServerLastSyncToken = null;
				Session.SaveOrUpdate(LocalSettings);
				transaction.Commit();
				ImportedTables = items.ToArray();
			}
			return UpdateResult.OK;
		}

		// An OAuth2 password grant at <identity server>connect/token; the answer is {"access_token": ...}.
		public static async Task<string> GetAccessToken(HttpClient client, string identityServerUrl, Login login)
		{
			if (login == null)
				throw new EndUserException("Для обращения к серверу нужно войти в программу");
			var url = new Uri(new Uri(identityServerUrl), "connect/token");
			var content = new FormUrlEncodedContent(new Dictionary<string, string> {
				{ "grant_type", "password" },
				{ "client_id", "DrateMex.Net" },
				{ "username", login.Identity },
				{ "password", login.GetPassword() },
			});
			using (var response = await client.PostAsync(url, content)) {
				var text = response.Content == null ? null : await response.Content.ReadAsStringAsync();
				if (!response.IsSuccessStatusCode)
					throw new EndUserException($"Не удалось получить доступ к серверу, сервер ответил {(int)response.StatusCode} {response.ReasonPhrase}");
				var token = JObject.Parse(text)["access_token"]?.ToString();
				if (String.IsNullOrEmpty(token))
					throw new Exception($"Сервер не выдал токен доступа: {text}");
				return token;
			}
		}
	}
}
