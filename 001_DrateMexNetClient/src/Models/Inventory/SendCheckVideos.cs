/*
 * Uploads pending check video records to the server and removes them locally. Start wakes every 30
 * seconds and, while the login has the video permission and sync is not stopped, runs a fresh
 * command: InitSession, then Configure, then Execute. Execute walks all CheckVideo rows, calling
 * Upload then Commit for each, so a row and its file are deleted only after its upload returns.
 * Upload posts a zipped JSON description plus the video file as a multipart form. An exception
 * ends the pass and is logged by Start, which keeps looping.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Hardware;
using DrateMex.Net.Client.ViewModels;
using Devart.Data.MySql;
using Ionic.Zip;
using log4net;
using log4net.Config;
using Common.Tools;
using Dapper;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class SendCheckVideos : RemoteCommand
	{
		public static ILog GlobalLog = LogManager.GetLogger(typeof(SendCheckVideos));

		/// <summary>
		/// Holds the response of the last post, read after the form is disposed.
		/// </summary>
		private HttpResponseMessage result;
	
		public SendCheckVideos()
		{}

		public override UpdateResult Execute()
		{
			// Without an App row nothing is uploaded.
			var app = Session.Query<App>().FirstOrDefault();
			if (app == null)
				return UpdateResult.NotReload;

			var logs = Session.Query<CheckVideo>().ToArray();
			foreach (var log in logs) {
				// Cancellation is checked only between records.
				if (Token.IsCancellationRequested)
					break;
				// If Upload throws, this record is not committed and the rest of the pass is
				// skipped.
				Upload(log);
				Commit(log);
			}
			return UpdateResult.NotReload;
		}

		public void Upload(CheckVideo log)
		{
			using (new CompositeDisposable()) {
				// FileMode.Open requires the path from Cleaner.TmpFile to exist already.
				using (var file = File.Open(Cleaner.TmpFile(), FileMode.Open)) {
					using (var zip = new ZipFile()) {
						WriteJson(zip, "check-videos", new[] { log });
						zip.Save(file);
					}
					// Rewinds so the saved zip is sent from its start.
					file.Position = 0;
					ConfigureHttp(UrlType.Default);
					using (var content = new MultipartFormDataContent()) {
						var jsonContent = new StreamContent(file);
						jsonContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") {
							Name = "VideoFiles",
							FileName = "VideoInfos"
						};
						content.Add(jsonContent, "CheckVideoInfos");

						FileStream videoStream = null;
						try {
							var path = Path.Combine(Config.ChecksVideoDir, log.FileName);
							// Without the video file the form still goes out with just the JSON
							// part, and a successful post lets Commit delete the row.
							if (File.Exists(path)) {
								videoStream = File.Open(path, FileMode.Open);
								var videoContent = new StreamContent(videoStream);
								videoContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") {
									Name = "VideoFiles",
									FileName = log.FileName
								};
								content.Add(videoContent, "VideoFiles");
							}
							Log.Debug($"Выгружен видео-файл {log.FileName}");
							// The response is the first item of the tuple from Wait.
							result = Wait(nameof(CheckVideo) + "s", Client.PostAsync(nameof(CheckVideo) + "s", content, Token)).GetAwaiter().GetResult().Item1;
						}
						finally {
							// Closes the video file whether or not the post succeeded.
							videoStream?.Close();
							videoStream?.Dispose();
						}
					}
					// No Content returns without CheckResult; any other status is passed to
					// CheckResult.
					if (result.StatusCode == HttpStatusCode.NoContent) {
						return;
					}
					CheckResult(result).GetAwaiter().GetResult();
				}
			}
		}

		public void Commit(CheckVideo log)
		{
			// A null record is ignored.
			if (log == null)
				return;
			using (var trasaction = Session.BeginTransaction()) {
				// The row is deleted in a transaction before the file, so a failed file deletion
				// leaves the row already gone.
				Session.Connection.Query(
					"delete from check_videos where id = @id",
					new { log.Id });
				trasaction.Commit();
			}
			var path = Path.Combine(Config.ChecksVideoDir, log.FileName);
			if (File.Exists(path)) {
				File.Delete(path);
			}
		}

		private void WriteJson<T>(ZipFile zip, string name, T[] rows)
		{
			// An empty array adds no zip entry.
			if (rows.Length == 0)
				return;
			var options = Formatting.None;
			// Compact JSON encoded as UTF-8.
			zip.AddEntry(name, JsonConvert.SerializeObject(rows, options), System.Text.Encoding.UTF8);
			Log.Debug($"Выгружена {name}, строк {rows.Length}");
		}

		public static async Task Start(Config.Config config, NotifyValue<Login> login,
			NotifyValue<App> app, NotifyValue<LocalSettings> localSettings, GQLClient gqlClient,
			CancellationToken token)
		{
			while (!token.IsCancellationRequested) {
				// Cancellation during the delay throws from Task.Delay, ending Start with an
				// exception rather than through the return.
				await Task.Delay(TimeSpan.FromSeconds(30), token);
				if (token.IsCancellationRequested)
					return;
				if (login.Value != null
						&& login.Value.HasRecordCheckVideoPermission()
						&& !localSettings.Value.DebugStopSync) {
					// Only an explicit false skips; a null app still runs, and Execute then
					// returns early if no App row exists.
					if (app.Value?.IsStockEnabled == false)
						continue;
					try {
						using (var cmd = new SendCheckVideos()) {
							cmd.InitSession();
							cmd.Configure(config, login, gqlClient, token);
							cmd.Execute();
						}
					}
					catch (Exception e) {
						GlobalLog.Error("Отправка видео формирования чеков завершилась ошибкой", e);
					}
				}
			}
		}
	}
}
