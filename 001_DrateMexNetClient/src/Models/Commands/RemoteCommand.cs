using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Commands
{
	/// <summary>
	/// A command that talks to the company server: the base URL of each kind of request comes from the server's
	/// status answer (StatusResponse); requests carry the user's Basic credentials and the App-Id of this
	/// workstation.
	/// </summary>
	public abstract class RemoteCommand : BaseCommand
	{
		// The stages of an exchange, in their order: the request goes out, the answer comes in, then it is
		// processed.
		public const string SendStage = "Отправка данных на сервер";
		public const string ReceiveStage = "Получение данных с сервера";
		public const string ProcessStage = "Обработка полученных данных";

		private GQLClient gqlClient;
		private NotifyValue<LocalSettings> localSettings;
		private StatusResponse remoteConfig;
		private UrlType? clientType;
		private bool configured;

		public HttpClient Client { get; private set; }

		// The sending and receiving of a request report the percent done (k of 100), from the thread of the request.
		public Subject<Progress> Progress { get; } = new Subject<Progress>();

		public abstract UpdateResult Execute();

		protected override void Run()
		{
			InitSession();
			if (!configured)
				Configure(Config, Env.Current?.Login, null, Token);
			Execute();
		}

		// The remote config comes from the GQL client when there is one (it keeps it), else from the server itself.
		public void Configure(Config.Config config, NotifyValue<Login> login, GQLClient gqlClient, CancellationToken token)
		{
			Config = config;
			Login = login?.Value;
			Token = token;
			this.gqlClient = gqlClient;
			localSettings = Env.Current?.LocalSettings;
			configured = true;
		}

		// Points Client at the base URL of the kind of request; a client already made for this kind is kept, so its
		// default headers stay between requests.
		public void ConfigureHttp(UrlType type)
		{
			if (Client != null && clientType == type)
				return;
			Client?.Dispose();
			Client = null;

			Settings = Settings ?? Session.Query<Settings>().FirstOrDefault();
			var url = GetRemoteConfig().GetUrl(type);
			var handler = new HttpClientHandler {
				Proxy = Settings?.GetProxy()
			};
			var progress = new ProgressMessageHandler();
			progress.HttpSendProgress += (sender, args) => Progress.OnNext(new Progress(SendStage, args.ProgressPercentage, 100));
			progress.HttpReceiveProgress += (sender, args) => Progress.OnNext(new Progress(ReceiveStage, args.ProgressPercentage, 100));
			var handlers = (Settings?.Handlers() ?? new DelegatingHandler[0]).Concat(new[] { progress }).ToArray();
			var client = HttpClientFactory.Create(handler, handlers);
			client.BaseAddress = url;
			// The sync exchange moves the whole change set of the workstation both ways.
			client.Timeout = type == UrlType.LongRequest ? TimeSpan.FromMinutes(30) : TimeSpan.FromMinutes(2);
			if (Login != null) {
				var credentials = Encoding.UTF8.GetBytes(Login.Identity + ":" + Login.GetPassword());
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));
			}
			var app = Session.Query<App>().FirstOrDefault();
			if (app?.Id != null)
				client.DefaultRequestHeaders.Add("App-Id", app.Id.ToString());
			Client = client;
			clientType = type;
		}

		public StatusResponse GetRemoteConfig()
		{
			if (remoteConfig != null)
				return remoteConfig;
			if (gqlClient != null) {
				remoteConfig = gqlClient.GetRemoteConfig().GetAwaiter().GetResult();
			}
			else {
				LocalSettings = LocalSettings ?? Session.Query<LocalSettings>().FirstOrDefault();
				remoteConfig = HttpHelper.GetRemoteConfig(Settings, localSettings ?? new NotifyValue<LocalSettings>(LocalSettings), Config);
			}
			return remoteConfig;
		}

		// Awaits the answer of a request and logs how long it took.
		public async Task<(HttpResponseMessage, TimeSpan)> Wait(string name, Task<HttpResponseMessage> request)
		{
			var watch = Stopwatch.StartNew();
			var response = await request.ConfigureAwait(false);
			watch.Stop();
			Log.Info($"Запрос {name} выполнен за {watch.Elapsed}, ответ {(int)response.StatusCode} {response.ReasonPhrase}");
			Progress.OnNext(new Progress(ProcessStage, 0, 0));
			return (response, watch.Elapsed);
		}

		// A failure of the server (5xx) becomes ServerException; a refusal (4xx) with an explanation is shown to the
		// user as is.
		public async Task CheckResult(HttpResponseMessage response)
		{
			if (response.IsSuccessStatusCode)
				return;
			var text = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			var message = GetMessage(text);
			var code = (int)response.StatusCode;
			Log.Error($"Запрос {response.RequestMessage?.RequestUri} завершился ошибкой {code} {response.ReasonPhrase}: {text}");
			if (code >= 500)
				throw new ServerException(response.StatusCode, message ?? $"Сервер ответил {code} {response.ReasonPhrase}");
			if (response.StatusCode == HttpStatusCode.Unauthorized)
				throw new EndUserException("Сервер отказал в доступе: проверьте имя пользователя и пароль");
			if (code >= 400 && !String.IsNullOrWhiteSpace(message))
				throw new EndUserException(message);
			throw new HttpRequestException($"Сервер ответил {code} {response.ReasonPhrase} на {response.RequestMessage?.RequestUri}");
		}

		// The body of an error: a JSON string, an object with Message, or plain text.
		private static string GetMessage(string text)
		{
			if (String.IsNullOrWhiteSpace(text))
				return null;
			try {
				var json = JToken.Parse(text);
				if (json.Type == JTokenType.String)
					return json.Value<string>();
				if (json is JObject obj && obj["Message"] != null)
					return obj["Message"].ToString();
			}
			catch (JsonException) {
			}
			return text;
		}

		public override void Dispose()
		{
			Progress.OnCompleted();
			Client?.Dispose();
			Client = null;
			base.Dispose();
		}
	}
}
