/*
 * Wraps the marking system's HTTP API for one settings row and certificate. Every API call goes
 * through Call: Request serializes the body, attaches a token from GetToken, sends it, retries
 * once on 401 and turns any other failure into HsHttpException; ReadString then gives the body as
 * text for deserializing. Participants, places, documents and receipts are cached in concurrent
 * dictionaries for the life of the instance, and the own participant's profile is loaded once by
 * GetSelf. Paged look-ups ask again with start_from set to the count gathered so far. Calls with a
 * log level other than None write to one lazily opened log file under logDir.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Helpers.Crypto;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using DrateMex.Net.Client.ViewModels;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrateMex.Net.Client.Models.HonestSign
{
	/// <summary>
	/// The connection to the marking system's API (Честный знак) under one certificate: signed-code
	/// authentication with the client id and secret of the settings, sending signed documents,
	/// downloading documents and receipts, and the registry look-ups. The API address is
	/// Settings.HsUrl (DefaultUrl when empty). Signatures go through crypt32 (DigitalSignature), or
	/// through .NET's CMS signer when LocalSettings.DebugUseTestSign is on.
	/// </summary>
	public class HsClient : IHsClient
	{
		/// <summary>
		/// Used when Settings.HsUrl is empty.
		/// </summary>
		public const string DefaultUrl = "https://api.mdlp.crpt.ru/api/v1/";

		// Every path the client calls, relative to the API address ({0}: an id).
		public static class Paths
		{
			public const string Auth = "auth";
			public const string Token = "token";
			public const string Send = "documents/send";
			public const string Download = "documents/download/{0}";
			public const string Ticket = "documents/{0}/ticket";
			public const string Income = "documents/income";
			public const string Outcome = "documents/outcome";
			public const string Sgtins = "reestr/sgtin/sgtins-by-list";
			public const string SsccSgtins = "reestr/sscc/sgtins";
			public const string CurrentMember = "members/current";
			public const string Branch = "reestr/branches/{0}";
			public const string Warehouses = "reestr/warehouses/filter";
			public const string Partners = "reestr/partners/filter";
			public const string Halts = "reestr/batches/halts/filter";
		}

		/// <summary>
		/// Batch size for code look-ups and page size for box contents: 1,200 codes go out as
		/// requests of 500, 500 and 200.
		/// </summary>
		private const int SgtinsPerRequest = 500;

		private readonly Settings settings;
		private readonly ILog log;
		private readonly bool useTestSign;
		private readonly string logDir;
		private readonly HttpClient http;
		/// <summary>
		/// Lets one sign-in run at a time; callers that wait on it then find the token the first
		/// one stored and reuse it.
		/// </summary>
		private readonly SemaphoreSlim authLock = new SemaphoreSlim(1, 1);
		private X509Certificate2 certificate;
		private string token;
		/// <summary>
		/// Local time after which GetToken signs in again, set a minute before the server's
		/// lifetime ends.
		/// </summary>
		private DateTime tokenExpires;
		private Json.Subject self;
		/// <summary>
		/// Tells "not asked yet" apart from "asked, and the profile was not found", so a missing
		/// profile is not requested again.
		/// </summary>
		private bool selfLoaded;
		/// <summary>
		/// Opened by Logger on the first logged call and released in Dispose.
		/// </summary>
		private HsLogger logger;
		// Names and documents do not change once the marking system has them, so they are asked
		// for once per connection; an unknown id is remembered as null.
		private readonly ConcurrentDictionary<string, Branch> branches = new ConcurrentDictionary<string, Branch>();
		private readonly ConcurrentDictionary<Guid, Subject> subjects = new ConcurrentDictionary<Guid, Subject>();
		private readonly ConcurrentDictionary<Guid, XmlDocument> documents = new ConcurrentDictionary<Guid, XmlDocument>();
		private readonly ConcurrentDictionary<Guid, XmlTicket> tickets = new ConcurrentDictionary<Guid, XmlTicket>();

		/// <summary>
		/// Takes the local settings and root directory from Env.Current when they exist, else logs
		/// under the application's base directory.
		/// </summary>
		public HsClient(Settings settings, ILog log)
			: this(settings, log, Env.Current?.LocalSettings?.Value,
				Path.Combine(Env.Current?.Config?.RootDir ?? AppDomain.CurrentDomain.BaseDirectory, "logs", "hs"))
		{
		}

		public HsClient(Settings settings, ILog log, LocalSettings localSettings, string logDir)
		{
			this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
			this.log = log ?? LogManager.GetLogger(typeof(HsClient));
			this.logDir = logDir;
			useTestSign = localSettings?.DebugUseTestSign == true;
			// Trailing slashes are trimmed and exactly one put back, so "…/v1" and "…/v1//" both
			// become "…/v1/"; without the slash, Uri resolution of the relative Paths would
			// replace the last segment instead of appending to it.
			var url = string.IsNullOrEmpty(settings.HsUrl) ? DefaultUrl : settings.HsUrl.TrimEnd('/') + "/";
			var handler = new HttpClientHandler {
				Proxy = settings.GetProxy()
			};
			// The settings' own handlers are chained in front of the proxy-aware handler.
			http = HttpClientFactory.Create(handler, settings.Handlers().ToArray());
			http.BaseAddress = new Uri(url);
			// A timeout surfaces as an OperationCanceledException, which HandleException reports
			// as no answer in time.
			http.Timeout = TimeSpan.FromMinutes(5);
		}

		// The certificate's label in the settings.
		public string Name => settings.HsCert;

		/// <summary>
		/// Loaded and validated on first use and kept; Validate reloads it.
		/// </summary>
		private X509Certificate2 Certificate => certificate ?? (certificate = DigitalSignature.GetCertificate(settings.HsCert).Validate());

		/// <summary>
		/// Checks the settings and the certificate and signs in; throws with the reason.
		/// </summary>
		public void Validate()
		{
			// Both values feed the auth request in GetToken, so missing ones are reported before
			// any network call.
			if (string.IsNullOrEmpty(settings.HsClientId) || string.IsNullOrEmpty(settings.HsClientSecret))
				throw new EndUserException("Не заполнены поля \"Идентификатор клиента\" и \"Секретный код\" для обмена с ИС Честный знак, укажите их в настройках программы");
			certificate = DigitalSignature.GetCertificate(settings.HsCert).Validate();
			// Clearing the token forces a fresh sign-in, so Validate proves the current
			// credentials and certificate rather than a cached session.
			token = null;
			GetToken(CancellationToken.None).GetAwaiter().GetResult();
		}

		public async Task<T[]> GetDocuments<T>(int sizePage = 50, DocumentFilter filter = null, CancellationToken token = default)
			where T : Json.Document
		{
			// Any type derived from IncomeDocument is listed from the incoming documents; every
			// other Document type from the outgoing ones.
			var path = typeof(IncomeDocument).IsAssignableFrom(typeof(T)) ? Paths.Income : Paths.Outcome;
			var result = new List<T>();
			while (true) {
				// Paging example: 120 documents with sizePage 50 asks start_from 0, 50 and 100;
				// after the third page the count reaches 120 ≥ Total and the loop stops. An empty
				// page also stops it if Total overstates.
				var page = await Call<DocumentList<T>>(HttpMethod.Post, path,
					new { filter = filter ?? new DocumentFilter(), start_from = result.Count, count = sizePage }, token);
				var items = page?.Documents ?? new T[0];
				result.AddRange(items);
				if (items.Length == 0 || result.Count >= page.Total)
					break;
			}
			// Lets each document make its own follow-up calls through this connection.
			foreach (var doc in result)
				doc.Connect = this;
			return result.ToArray();
		}

		public async Task<Branch> GetBranch(string id)
		{
			if (string.IsNullOrEmpty(id))
				return null;
			// A remembered null also comes back from here, so an unknown id is asked for only
			// once.
			if (branches.TryGetValue(id, out var cached))
				return cached;

			Branch branch = null;
			// Our own places come with the profile; other participants' through the registries of
			// branches, then of safe-keeping warehouses.
			var own = await GetSelf();
			// Own branches win over own warehouses with the same address id.
			var ownBranch = own?.Branches?.FirstOrDefault(x => x.AddressId == id);
			var ownWarehouse = own?.Warehouses?.FirstOrDefault(x => x.AddressId == id);
			if (ownBranch != null)
				branch = new Branch(new Subject(own), ownBranch);
			else if (ownWarehouse != null)
				branch = new Branch(new Subject(own), ownWarehouse, false);
			else {
				// A 404 from the branch registry becomes null so the warehouse registry is tried
				// next; any other error propagates and nothing is cached.
				var found = await NotFoundAsNull(() => Call<Json.Branch>(HttpMethod.Get, string.Format(Paths.Branch, Uri.EscapeDataString(id)), null, CancellationToken.None));
				if (found != null)
					branch = new Branch(found);
				else {
					var warehouses = await Call<EntryList<Warehouse>>(HttpMethod.Post, Paths.Warehouses,
						new { filter = new WarehouseFilter { WarehouseId = id }, start_from = 0, count = 1 }, CancellationToken.None);
					var warehouse = warehouses?.Entries?.FirstOrDefault();
					if (warehouse != null)
						branch = new Branch(warehouse);
				}
			}
			// Stored even when null, which is what makes later look-ups of an unknown id free.
			branches[id] = branch;
			return branch;
		}

		// The name of a participant (a Guid) or of a place (any other id); null when unknown.
		public async Task<string> GetSubject(string id)
		{
			if (string.IsNullOrEmpty(id))
				return null;
			// A Guid-shaped id is taken as a participant; anything else as a branch or warehouse
			// address.
			if (Guid.TryParse(id, out var subjectId))
				return (await GetSubject(subjectId))?.Name;
			return (await GetBranch(id))?.Name;
		}

		public async Task<Subject> GetSubject(Guid id)
		{
			if (subjects.TryGetValue(id, out var cached))
				return cached;
			Subject subject = null;
			var own = await GetSelf();
			// The own participant is recognised from the profile, without a partner look-up.
			if (own != null && own.SystemSubjId == id) {
				subject = new Subject(own);
			}
			else {
				var partners = await Call<EntryList<TrustedPartner>>(HttpMethod.Post, Paths.Partners,
					new { filter = new { system_subj_id = id }, start_from = 0, count = 1 }, CancellationToken.None);
				var partner = partners?.Entries?.FirstOrDefault();
				if (partner != null)
					subject = new Subject(partner);
			}
			subjects[id] = subject;
			return subject;
		}

		/// <summary>
		/// The document's XML (or its receipt's): as text for T = string, else deserialized into T.
		/// A document or receipt the marking system does not have (yet) fails with HsHttpException 404.
		/// </summary>
		public async Task<T> GetDocument<T>(Guid id, bool getTicket = false, HsLogLevel logLevel = HsLogLevel.None,
			CancellationToken token = default)
		{
			var xml = await GetXml(id, getTicket, logLevel, token);
			// For string, the raw text comes back as is, even when empty.
			if (typeof(T) == typeof(string))
				return (T)(object)xml;
			if (string.IsNullOrEmpty(xml))
				return default;
			using (var reader = new StringReader(xml))
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
		}

		private async Task<string> GetXml(Guid id, bool getTicket, HsLogLevel logLevel, CancellationToken token)
		{
			// Receipts and documents have separate caches, since both are keyed by the same
			// document id.
			if (getTicket && tickets.TryGetValue(id, out var ticket))
				return ticket.Xml;
			if (!getTicket && documents.TryGetValue(id, out var document))
				return document.Xml;

			var path = string.Format(getTicket ? Paths.Ticket : Paths.Download, id);
			var link = await Call<DocumentReestr>(HttpMethod.Get, path, null, token, logLevel: logLevel);
			// A missing link is reported as a 404, so callers treat it like a document the system
			// does not have.
			if (string.IsNullOrEmpty(link?.Link))
				throw new HsHttpException(this, (int)HttpStatusCode.NotFound, path, "Нет ссылки на файл документа");
			var uri = new Uri(http.BaseAddress, link.Link);
			// The file may lie on another host; the token goes only to the API's own.
			var own = uri.Host == http.BaseAddress.Host && uri.Port == http.BaseAddress.Port;
			var xml = await ReadString(await Request(HttpMethod.Get, uri.ToString(), null, own, logLevel, token), logLevel);
			if (getTicket)
				tickets[id] = new XmlTicket(id, xml);
			else
				documents[id] = new XmlDocument(id, xml);
			return xml;
		}

		public async Task<JsonSgtin[]> GetSgtins(string[] ids, CancellationToken token = default)
		{
			var result = new List<JsonSgtin>();
			// Each batch adds its entries in request order; a null answer adds nothing.
			for (var i = 0; i < ids.Length; i += SgtinsPerRequest) {
				var part = ids.Skip(i).Take(SgtinsPerRequest).ToArray();
				var answer = await Call<EntryList<JsonSgtin>>(HttpMethod.Post, Paths.Sgtins,
					new { filter = new { sgtins = part } }, token);
				result.AddRange(answer?.Entries ?? new JsonSgtin[0]);
			}
			return result.ToArray();
		}

		// The codes inside a box, each with Sscc set to the box.
		public async Task<JsonSgtin[]> GetSscc(string sscc)
		{
			var result = new List<JsonSgtin>();
			while (true) {
				var page = await Call<EntryList<JsonSgtin>>(HttpMethod.Post, Paths.SsccSgtins,
					new { filter = new { sscc }, start_from = result.Count, count = SgtinsPerRequest }, CancellationToken.None);
				var items = page?.Entries ?? new JsonSgtin[0];
				result.AddRange(items);
				if (items.Length == 0 || result.Count >= page.Total)
					break;
			}
			// The box is filled in only where the answer left Sscc empty.
			foreach (var sgtin in result)
				sgtin.Sscc = sgtin.Sscc ?? sscc;
			return result.ToArray();
		}

		/// <summary>
		/// Signs the document's UTF-8 XML (detached) and sends it with its OriginalId as the request
		/// id.
		/// </summary>
		public async Task<UploadResult> UploadDoc(Xml.Document doc, HsLogLevel logLevel = HsLogLevel.Upload)
		{
			// ToString writes through a StringWriter, so the prolog says utf-16; the bytes sent are UTF-8.
			var xml = Regex.Replace(doc.ToString(), "^(<\\?xml[^>]*encoding=\")utf-16(\")", "$1utf-8$2");
			// The same bytes are signed and base64-encoded, so the detached signature matches the
			// document exactly as sent.
			var bytes = Encoding.UTF8.GetBytes(xml);
			var body = new {
				document = Convert.ToBase64String(bytes),
				sign = Sign(bytes),
				request_id = doc.OriginalId
			};
			var result = await Call<UploadResult>(HttpMethod.Post, Paths.Send, body, CancellationToken.None,
				logLevel: logLevel, logBody: xml);
			if (result == null || result.DocumentId == Guid.Empty)
				throw new HsException(null, "ИС Честный знак не вернула идентификатор отправленного документа");
			// The sent XML is cached under the id the server assigned, so a later GetDocument for
			// it skips the download.
			documents[result.DocumentId] = new XmlDocument(result.DocumentId, xml);
			return result;
		}

		public async Task<RejectionResult> GetRejections(object filterIn, CancellationToken cancellationToken)
		{
			// An empty body deserializes to null, which becomes an empty result.
			return await Call<RejectionResult>(HttpMethod.Post, Paths.Halts, filterIn, cancellationToken)
				?? new RejectionResult();
		}

		/// <summary>
		/// The text to show the user for a failed exchange.
		/// </summary>
		public static string HandleException(Exception exception)
		{
			// Unwraps the single inner exception that Wait or Result wrap around an async failure.
			if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
				exception = aggregate.InnerException;
			switch (exception) {
				case EndUserException _:
				case HsException _:
					return exception.Message;
				// Must stay before the general HsHttpException case: a switch takes its first
				// matching case.
				case HsHttpException http when http.WebEventCode == HttpStatusCode.Unauthorized
					|| http.WebEventCode == HttpStatusCode.Forbidden:
					return $"ИС Честный знак отказала в доступе. Проверьте аутентификационные данные и сертификат.\n{http.Message}";
				case HsHttpException http:
					return $"ИС Честный знак ответила ошибкой {(int)http.WebEventCode}.\n{http.Message}";
				// Covers HttpClient timeouts as well as explicit cancellation.
				case OperationCanceledException _:
					return "Обмен с ИС Честный знак прерван: сервер не ответил вовремя или операция отменена";
				case HttpRequestException _:
					return $"Не удалось связаться с ИС Честный знак, проверьте подключение к интернету.\n{exception.Message}";
				default:
					return $"Ошибка обмена с ИС Честный знак.\n{exception?.Message}";
			}
		}

		public void Dispose()
		{
			http.Dispose();
			logger?.Dispose();
			logger = null;
		}

		private string Sign(byte[] data)
		{
			// The test signature is produced by .NET's CMS signer instead of crypt32.
			if (useTestSign)
				return Convert.ToBase64String(NativeCrypto.SignManaged(data, Certificate));
			return Certificate.SignDeatached(data);
		}

		// Signed-code sign-in: the code the API hands out for the client id and secret is signed
		// and exchanged for a token, renewed a minute before it runs out.
		private async Task<string> GetToken(CancellationToken cancellation)
		{
			await authLock.WaitAsync(cancellation);
			try {
				// Reused until tokenExpires; Request sets the token to null after a 401 to force
				// this path.
				if (token != null && DateTime.Now < tokenExpires)
					return token;
				try {
					var code = await Call<AuthCode>(HttpMethod.Post, Paths.Auth, new {
						client_id = settings.HsClientId,
						client_secret = settings.HsClientSecret,
						user_id = Certificate.Thumbprint,
						auth_type = "SIGNED_CODE"
					}, cancellation, authorize: false);
					// The code is bound to the certificate by its thumbprint sent as user_id; its
					// signature proves possession of the key.
					if (string.IsNullOrEmpty(code?.Code))
						throw new HsException(null, "ИС Честный знак не выдала код авторизации");
					var answer = await Call<TokenAnswer>(HttpMethod.Post, Paths.Token, new {
						code = code.Code,
						signature = Sign(Encoding.UTF8.GetBytes(code.Code))
					}, cancellation, authorize: false);
					if (string.IsNullOrEmpty(answer?.Token))
						throw new HsException(null, "ИС Честный знак не выдала ключ сессии");
					token = answer.Token;
					// Lifetime in minutes less one, but at least one: 30 gives 29 minutes, and 1
					// or 0 gives 1.
					tokenExpires = DateTime.Now.AddMinutes(Math.Max(answer.LifeTime - 1, 1));
					return token;
				}
				catch (HsHttpException e) when ((int)e.WebEventCode >= 400 && (int)e.WebEventCode < 500) {
					throw new HsException(null, $"Не удалось авторизоваться в ИС Честный знак. Проверьте аутентификационные данные. {e.Message}");
				}
			}
			finally {
				authLock.Release();
			}
		}

		private async Task<Json.Subject> GetSelf()
		{
			if (!selfLoaded) {
				// A 404 for the profile becomes null and is remembered through selfLoaded.
				self = await NotFoundAsNull(() => Call<Json.Subject>(HttpMethod.Get, Paths.CurrentMember, null, CancellationToken.None));
				selfLoaded = true;
			}
			return self;
		}

		private static async Task<T> NotFoundAsNull<T>(Func<Task<T>> request) where T : class
		{
			try {
				return await request();
			}
			catch (HsHttpException e) when (e.WebEventCode == HttpStatusCode.NotFound) {
				return null;
			}
		}

		private async Task<T> Call<T>(HttpMethod method, string path, object body, CancellationToken cancellation,
			bool authorize = true, HsLogLevel logLevel = HsLogLevel.None, string logBody = null)
		{
			var response = await Request(method, path, body, authorize, logLevel, cancellation, logBody);
			return JsonConvert.DeserializeObject<T>(await ReadString(response, logLevel));
		}

		// Sends the request (JSON body); an expired token is renewed once. Fails with
		// HsHttpException when the answer is not a success.
		private async Task<HttpResponseMessage> Request(HttpMethod method, string path, object body, bool authorize,
			HsLogLevel logLevel, CancellationToken cancellation, string logBody = null)
		{
			// Serialized once and reused by the retry, since an HttpRequestMessage cannot be sent
			// twice and is built anew per attempt.
			var json = body == null ? null : JsonConvert.SerializeObject(body);
			for (var attempt = 0; ; attempt++) {
				var request = new HttpRequestMessage(method, path);
				if (json != null)
					request.Content = new StringContent(json, Encoding.UTF8, "application/json");
				// The auth and token calls pass authorize false, so GetToken never calls itself.
				if (authorize)
					request.Headers.TryAddWithoutValidation("Authorization", "token " + await GetToken(cancellation));
				var logFile = Logger(logLevel);
				if (logFile != null) {
					logFile.SectionName = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {method} {path}";
					if (json != null)
						await logFile.WriteLine(logBody ?? json);
				}
				var response = await http.SendAsync(request, cancellation);
				// Only the first 401 triggers a new sign-in; a second one falls through to the
				// exception below.
				if (authorize && response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) {
					response.Dispose();
					token = null;
					continue;
				}
				if (response.IsSuccessStatusCode)
					return response;
				// ReadString disposes the failed response after reading its body for the error
				// text.
				var text = await ReadString(response, logLevel);
				throw new HsHttpException(this, (int)response.StatusCode, path, ErrorText(text));
			}
		}

		private async Task<string> ReadString(HttpResponseMessage response, HsLogLevel logLevel)
		{
			// The response is disposed on every path, including the error path of Request.
			using (response) {
				var logFile = Logger(logLevel);
				if (logFile != null) {
					await logFile.WriteLine($"{(int)response.StatusCode} {response.StatusCode}");
					// When logging is on, the body is read from the stream LogResponse returns;
					// otherwise straight from the content.
					using (var stream = await logFile.LogResponse(response))
					using (var reader = new StreamReader(stream, Encoding.UTF8))
						return await reader.ReadToEndAsync();
				}
				// Decoded as UTF-8 whatever the content type says; a byte-order mark still
				// switches the StreamReader's encoding.
				var bytes = await response.Content.ReadAsByteArrayAsync();
				using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8))
					return await reader.ReadToEndAsync();
			}
		}

		// The message of an error answer: error_description, message or error_code of a JSON body,
		// else the body's start.
		private static string ErrorText(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return null;
			try {
				// Only a JSON object is searched, in this order: {"message":"m","error_code":"E"}
				// gives "m", {"error_code":"E"} gives "E".
				if (JToken.Parse(text) is JObject error) {
					var message = (string)(error["error_description"] ?? error["message"] ?? error["error_code"]);
					if (!string.IsNullOrEmpty(message))
						return message;
				}
			}
			catch (JsonException) {
			}
			// Bodies that are not JSON, or carry none of the three fields, are cut to their first
			// 500 characters.
			return text.Length > 500 ? text.Substring(0, 500) : text;
		}

		private HsLogger Logger(HsLogLevel logLevel)
		{
			// Logging is off for this call, or no directory was given.
			if (logLevel == HsLogLevel.None || string.IsNullOrEmpty(logDir))
				return null;
			if (logger == null) {
				try {
					Directory.CreateDirectory(logDir);
					// Old logs in the directory are pruned before a new file is started.
					HsLogger.DeleteOldLogs(logDir, 30);
					// One file per instance; the time plus a Guid keep two instances started in
					// the same second apart.
					logger = new HsLogger(new FileInfo(Path.Combine(logDir, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{Guid.NewGuid():N}.log")));
				}
				catch (Exception e) {
					log.Warn("Не удалось открыть журнал обмена с ИС Честный знак", e);
					return null;
				}
			}
			return logger;
		}

		private class AuthCode
		{
			[JsonProperty("code")]
			public string Code { get; set; }
		}

		private class TokenAnswer
		{
			[JsonProperty("token")]
			public string Token { get; set; }

			// Minutes.
			[JsonProperty("life_time")]
			public int LifeTime { get; set; }
		}

		/// <summary>
		/// Page of the document listings: documents of this page and the total across all pages.
		/// </summary>
		private class DocumentList<T>
		{
			[JsonProperty("documents")]
			public T[] Documents { get; set; }

			[JsonProperty("total")]
			public int Total { get; set; }
		}

		/// <summary>
		/// Page of the registry filters, with the same paging fields as DocumentList.
		/// </summary>
		private class EntryList<T>
		{
			[JsonProperty("entries")]
			public T[] Entries { get; set; }

			[JsonProperty("total")]
			public int Total { get; set; }
		}
	}
}
