// Stand-in for the national medicine-marking system's API (an outside server that can't be had): an HttpListener on
// 127.0.0.1 answering the calls of the client's HsClient under Url ("http://127.0.0.1:PORT/api/v1/") from what it
// holds, per run and in memory. Document and receipt files are served under "/files/".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Marking.Server
{
	public partial class MarkingServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly object sync = new object();
		private readonly Uri root;
		// Authorization codes not yet exchanged for a token.
		private readonly Dictionary<string, (MarkingClient client, string userId)> codes = new Dictionary<string, (MarkingClient, string)>();

		public MarkingServer(int port)
		{
			root = new Uri($"http://127.0.0.1:{port}/");
			Url = new Uri(root, "api/v1/");
			listener.Prefixes.Add(root.ToString());
		}

		// The API address to give the client as Settings.HsUrl.
		public Uri Url { get; }
		// Minutes a token lives.
		public int TokenLifeTime { get; set; } = 30;
		public List<MarkingMember> Members { get; } = new List<MarkingMember>();
		public Dictionary<string, MarkingClient> Clients { get; } = new Dictionary<string, MarkingClient>();
		// Issued tokens; removing one makes the next call with it answer 401.
		public Dictionary<string, MarkingToken> Tokens { get; } = new Dictionary<string, MarkingToken>();
		public Dictionary<string, MarkingSgtin> Sgtins { get; } = new Dictionary<string, MarkingSgtin>();
		public List<MarkingServerDocument> Documents { get; } = new List<MarkingServerDocument>();
		public List<MarkingHalt> Halts { get; } = new List<MarkingHalt>();

		public MarkingServer Start()
		{
			listener.Start();
			Task.Run(Loop);
			return this;
		}

		public void Dispose()
		{
			if (listener.IsListening)
				listener.Stop();
			listener.Close();
		}

		public MarkingMember AddMember(string name, string inn, params string[] branches)
		{
			var member = new MarkingMember { Name = name, Inn = inn };
			member.Places.AddRange(branches.Select(x => new MarkingPlace(x)));
			lock (sync)
				Members.Add(member);
			return member;
		}

		// A client without a participant gets a new one, named after the client, with no place.
		public MarkingClient AddClient(string clientId, string secret, MarkingMember member = null)
		{
			var client = new MarkingClient { ClientId = clientId, Secret = secret, Member = member ?? AddMember(clientId, null) };
			lock (sync)
				Clients[clientId] = client;
			return client;
		}

		public MarkingSgtin AddSgtin(string sgtin, string gtin, string ownerId, string status = "in_circulation",
			string sscc = null, string sellName = null, string batch = null)
		{
			var code = new MarkingSgtin { Id = sgtin, Gtin = gtin, Owner = ownerId, Status = status, Sscc = sscc, SellName = sellName, Batch = batch };
			lock (sync)
				Sgtins[sgtin] = code;
			return code;
		}

		/// <summary>
		/// A notice (601, 605, 607: `documents` XML) addressed to a place, listed as incoming for its participant. A 601
		/// ships the listed codes its subject_id owns to the place (a 701 of the place then accepts them); a 605 takes
		/// them back.
		/// </summary>
		public MarkingServerDocument AddIncoming(string receiverId, string xml, DateTime? date = null)
		{
			var body = XDocument.Parse(xml).Root?.Elements().FirstOrDefault() ?? throw new ArgumentException("Нет тела документа", nameof(xml));
			lock (sync) {
				var doc = Describe(new MarkingServerDocument { Xml = xml, Date = date ?? Now() }, body);
				doc.Receiver = receiverId;
				doc.SenderSysId = MemberOf(doc.Sender)?.Id ?? Guid.Empty;
				foreach (var code in Resolve(body, doc.Errors)) {
					if (doc.Type == 601 && code.Owner == doc.Sender && code.Receiver == null) {
						code.Status = "in_realization";
						code.Receiver = receiverId;
					}
					else if (doc.Type == 605 && code.Owner == doc.Sender && code.Receiver == receiverId) {
						code.Status = "in_circulation";
						code.Receiver = null;
					}
				}
				doc.Errors.Clear();
				Documents.Add(doc);
				return doc;
			}
		}

		private async Task Loop()
		{
			while (listener.IsListening) {
				HttpListenerContext context;
				try {
					context = await listener.GetContextAsync();
				}
				catch (Exception) {
					return;
				}
				var _ = Task.Run(() => Handle(context));
			}
		}

		private void Handle(HttpListenerContext context)
		{
			Answer answer;
			try {
				byte[] body;
				using (var memory = new MemoryStream()) {
					context.Request.InputStream.CopyTo(memory);
					body = memory.ToArray();
				}
				lock (sync)
					answer = Route(context.Request, body);
			}
			catch (HttpError e) {
				answer = Answer.Error(e.Status, e.Code, e.Message);
			}
			catch (JsonException e) {
				answer = Answer.Error(400, "api.bad_request", e.Message);
			}
			catch (Exception e) {
				Console.Error.WriteLine($"{context.Request.Url}: {e}");
				answer = Answer.Error(500, "api.internal_error", e.Message);
			}
			try {
				var response = context.Response;
				response.StatusCode = answer.Status;
				response.ContentType = answer.ContentType;
				response.ContentLength64 = answer.Body.Length;
				response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
				response.Close();
			}
			catch (Exception) {
				// the client went away
			}
		}

		private Answer Route(HttpListenerRequest request, byte[] body)
		{
			var path = request.Url.AbsolutePath;
			var get = request.HttpMethod == "GET";
			if (get && path.StartsWith("/files/"))
				return File(path.Substring(7));
			if (!path.StartsWith(Url.AbsolutePath))
				throw NotFound(path);
			path = path.Substring(Url.AbsolutePath.Length).TrimEnd('/');
			JObject Json() => body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body));
			if (request.HttpMethod == "POST" && path == "auth")
				return Auth(Json());
			if (request.HttpMethod == "POST" && path == "token")
				return IssueToken(Json());

			var token = Authorize(request.Headers["Authorization"]);
			var member = token.Member;
			var parts = path.Split('/');
			if (request.HttpMethod == "POST") {
				switch (path) {
					case "documents/send": return Send(token, Json());
					case "documents/income": return List(member, Json(), true);
					case "documents/outcome": return List(member, Json(), false);
					case "reestr/sgtin/sgtins-by-list": return SgtinsByList(Json());
					case "reestr/sscc/sgtins": return SsccSgtins(Json());
					case "reestr/warehouses/filter": return Warehouses(Json());
					case "reestr/partners/filter": return Partners(Json());
					case "reestr/batches/halts/filter": return HaltList(member, Json());
				}
			}
			else if (get) {
				if (path == "members/current")
					return Answer.Json(SubjectJson(member));
				if (parts.Length == 3 && parts[0] == "documents" && parts[1] == "download")
					return Link(member, parts[2], false);
				if (parts.Length == 3 && parts[0] == "documents" && parts[2] == "ticket")
					return Link(member, parts[1], true);
				if (parts.Length == 3 && parts[0] == "reestr" && parts[1] == "branches")
					return Branch(Uri.UnescapeDataString(parts[2]));
			}
			throw NotFound(path);
		}

		// Signed-code sign-in, step 1: an authorization code for the client and the certificate (user_id); the same
		// code again until it is exchanged.
		private Answer Auth(JObject body)
		{
			var clientId = (string)body["client_id"];
			if (clientId == null || !Clients.TryGetValue(clientId, out var client) || client.Secret != (string)body["client_secret"])
				throw new HttpError(401, "auth.invalid_client", "Неизвестный клиент или неверный секретный код");
			var userId = (string)body["user_id"];
			if (string.IsNullOrEmpty(userId) || (string)body["auth_type"] != "SIGNED_CODE")
				throw new HttpError(400, "auth.bad_request", "Нужны user_id и auth_type SIGNED_CODE");
			var code = codes.FirstOrDefault(x => x.Value.client == client && x.Value.userId == userId).Key ?? Guid.NewGuid().ToString();
			codes[code] = (client, userId);
			return Answer.Json(new { code });
		}

		// Step 2: the code signed (detached CMS) by the certificate named by user_id, for a token.
		private Answer IssueToken(JObject body)
		{
			var code = (string)body["code"];
			if (code == null || !codes.TryGetValue(code, out var owner))
				throw new HttpError(400, "auth.invalid_code", "Неизвестный код авторизации");
			var signer = Verify(Encoding.UTF8.GetBytes(code), (string)body["signature"]);
			if (!string.Equals(signer, owner.userId, StringComparison.OrdinalIgnoreCase))
				throw new HttpError(401, "auth.invalid_signature", "Код подписан не тем сертификатом, для которого выдан");
			codes.Remove(code);
			var token = Guid.NewGuid().ToString();
			Tokens[token] = new MarkingToken { Member = owner.client.Member, UserId = owner.userId, Expires = DateTime.Now.AddMinutes(TokenLifeTime) };
			return Answer.Json(new { token, life_time = TokenLifeTime });
		}

		private MarkingToken Authorize(string header)
		{
			if (header == null || !header.StartsWith("token ") || !Tokens.TryGetValue(header.Substring(6), out var token)
				|| token.Expires < DateTime.Now)
				throw new HttpError(401, "api.unauthorized", "Нет доступа: ключ сессии неверен или истек");
			return token;
		}

		// Checks a detached CMS signature of the data; the signer certificate's thumbprint.
		private static string Verify(byte[] data, string signature)
		{
			try {
				var cms = new SignedCms(new ContentInfo(data), true);
				cms.Decode(Convert.FromBase64String(signature));
				cms.CheckSignature(true);
				return cms.SignerInfos[0].Certificate?.Thumbprint;
			}
			catch (Exception e) when (e is CryptographicException || e is FormatException || e is ArgumentException) {
				throw new HttpError(400, "signature.invalid", "Подпись не прошла проверку: " + e.Message);
			}
		}

		// Incoming: notices addressed to the participant's places; outgoing: documents it sent.
		private Answer List(MarkingMember member, JObject body, bool income)
		{
			var filter = body["filter"] as JObject;
			var start = ParseDate((string)filter?["start_date"], "yyyy-MM-dd HH:mm:ss");
			var end = ParseDate((string)filter?["end_date"], "yyyy-MM-dd HH:mm:ss");
			var docs = Documents.Where(x => income ? x.SenderMember == null && Owns(member, x.Receiver) : x.SenderMember == member)
				.Where(x => (start == null || x.Date >= start) && (end == null || x.Date <= end))
				.OrderBy(x => x.Date)
				.ToList();
			return Answer.Json(new {
				documents = Page(docs, body).Select(x => new {
					document_id = x.Id, date = x.Date.ToString("yyyy-MM-ddTHH:mm:ss"), sender = x.Sender, receiver = x.Receiver,
					doc_type = x.Type, doc_status = x.Status, request_id = Guid.TryParse(x.RequestId, out var id) ? id : (Guid?)null,
					sender_sys_id = income ? x.SenderSysId : (Guid?)null
				}),
				total = docs.Count
			});
		}

		// Where the file of a document (or of its receipt) lies; 404 while there is none.
		private Answer Link(MarkingMember member, string id, bool ticket)
		{
			var doc = Guid.TryParse(id, out var guid) ? Documents.FirstOrDefault(x => x.Id == guid) : null;
			var visible = doc != null && (doc.SenderMember == member || !ticket && doc.SenderMember == null && Owns(member, doc.Receiver));
			if (!visible || ticket && doc.Ticket == null)
				throw NotFound(ticket ? $"квитанция по документу {id}" : $"документ {id}");
			return Answer.Json(new { link = new Uri(root, $"files/{(ticket ? "ticket-" : "")}{doc.Id}.xml").ToString() });
		}

		private Answer File(string name)
		{
			var ticket = name.StartsWith("ticket-");
			var id = Path.GetFileNameWithoutExtension(ticket ? name.Substring(7) : name);
			var doc = Guid.TryParse(id, out var guid) ? Documents.FirstOrDefault(x => x.Id == guid) : null;
			var xml = ticket ? doc?.Ticket : doc?.Xml;
			if (xml == null)
				throw NotFound(name);
			return new Answer { ContentType = "application/xml; charset=utf-8", Body = Encoding.UTF8.GetBytes(xml) };
		}

		private Answer SgtinsByList(JObject body)
		{
			var ids = body["filter"]?["sgtins"]?.Values<string>().ToArray() ?? new string[0];
			return Answer.Json(new {
				entries = ids.Where(Sgtins.ContainsKey).Select(x => SgtinJson(Sgtins[x])),
				failed_entries = ids.Where(x => !Sgtins.ContainsKey(x))
					.Select(x => new { sgtin = x, error_code = 1, error_desc = "Код маркировки не найден" })
			});
		}

		// The codes inside a box.
		private Answer SsccSgtins(JObject body)
		{
			var sscc = (string)body["filter"]?["sscc"];
			var codes = Sgtins.Values.Where(x => sscc != null && x.Sscc == sscc).ToList();
			return Answer.Json(new { entries = Page(codes, body).Select(SgtinJson), total = codes.Count });
		}

		private static object SgtinJson(MarkingSgtin x) => new {
			sgtin = x.Id, gtin = x.Gtin, sscc = x.Sscc, status = x.Status, prod_name = x.ProdName, sell_name = x.SellName,
			prod_form_name = x.FormName, prod_d_name = x.Dosage, reg_date = x.RegDate, reg_number = x.RegNumber, reg_holder = x.RegHolder
		};

		private static object SubjectJson(MarkingMember member) => new {
			system_subj_id = member.Id, inn = member.Inn, KPP = member.Kpp, ORG_NAME = member.Name, entity_type = 1, op_date = new { },
			branches = member.Places.Where(x => !x.IsWarehouse).Select(PlaceJson),
			safe_warehouses = member.Places.Where(x => x.IsWarehouse).Select(PlaceJson)
		};

		private static object PlaceJson(MarkingPlace place) => new {
			id = place.Id, address_resolved = new { code = 0, address = place.Address }
		};

		private static object AddressJson(MarkingPlace place) => new {
			aoguid = place.AddressId, houseguid = place.HouseId, address_description = place.Address
		};

		private Answer Branch(string id)
		{
			var member = MemberOf(id);
			var place = member?.Places.First(x => x.Id == id);
			if (place == null || place.IsWarehouse)
				throw NotFound($"место деятельности {id}");
			return Answer.Json(new { id, org_name = member.Name, address = AddressJson(place) });
		}

		private Answer Warehouses(JObject body)
		{
			var id = (string)body["filter"]?["warehouse_id"];
			var house = (string)body["filter"]?["houseguid"];
			var found = Members.SelectMany(m => m.Places.Where(x => x.IsWarehouse).Select(x => (member: m, place: x)))
				.Where(x => (id == null || x.place.Id == id) && (house == null || x.place.HouseId.ToString() == house))
				.ToList();
			return Answer.Json(new {
				entries = Page(found, body).Select(x => new {
					id = x.place.Id, org_name = x.member.Name, inn = x.member.Inn, address = AddressJson(x.place), status = 1
				}),
				total = found.Count
			});
		}

		private Answer Partners(JObject body)
		{
			var id = (string)body["filter"]?["system_subj_id"];
			var inn = (string)body["filter"]?["inn"];
			var found = Members.Where(x => (id == null || x.Id.ToString() == id) && (inn == null || x.Inn == inn)).ToList();
			return Answer.Json(new {
				entries = Page(found, body).Select(x => new { system_subj_id = x.Id, org_name = x.Name, inn = x.Inn }),
				total = found.Count
			});
		}

		// Halts whose halt document is dated on or after start_halt_doc_date; sgtin_count counts the participant's
		// codes of the batch.
		private Answer HaltList(MarkingMember member, JObject body)
		{
			var start = ParseDate((string)body["filter"]?["start_halt_doc_date"], "yyyy-MM-dd");
			var found = Halts.Where(x => start == null || x.HaltDocDate >= start).OrderBy(x => x.HaltDocDate).ToList();
			return Answer.Json(new {
				entries = Page(found, body).Select(x => new {
					inn = x.Inn, sgtin_count = Sgtins.Values.Count(s => s.Gtin == x.Gtin && s.Batch == x.Batch && Owns(member, s.Owner)),
					gtin = x.Gtin, halt_doc_date = x.HaltDocDate, halt_date = x.HaltDate, op_date = x.OpDate, batch = x.Batch,
					halt_doc_num = x.HaltDocNum, halt_id = x.HaltId, halt_type = x.HaltType, reg_date = x.RegDate, reg_number = x.RegNumber
				}),
				total = found.Count
			});
		}

		private static IEnumerable<T> Page<T>(IEnumerable<T> items, JObject body)
		{
			return items.Skip((int?)body["start_from"] ?? 0).Take((int?)body["count"] ?? 100);
		}

		private static DateTime? ParseDate(string value, string format)
		{
			if (string.IsNullOrEmpty(value))
				return null;
			if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
				return date;
			throw new HttpError(400, "api.bad_request", $"Дата '{value}' не в формате {format}");
		}

		private MarkingMember MemberOf(string place) => Members.FirstOrDefault(m => m.Places.Any(x => x.Id == place));

		private static bool Owns(MarkingMember member, string place) => place != null && member.Places.Any(x => x.Id == place);

		private static DateTime Now()
		{
			var now = DateTime.Now;
			return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
		}

		private static HttpError NotFound(string what) => new HttpError(404, "api.not_found", $"Не найдено: {what}");
	}

	internal class HttpError : Exception
	{
		public HttpError(int status, string code, string message) : base(message)
		{
			Status = status;
			Code = code;
		}

		public int Status { get; }
		public string Code { get; }
	}

	internal class Answer
	{
		public int Status = 200;
		public byte[] Body;
		public string ContentType;

		public static Answer Json(object value, int status = 200) => new Answer {
			Status = status, ContentType = "application/json; charset=utf-8",
			Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)),
		};

		public static Answer Error(int status, string code, string description)
			=> Json(new { error_code = code, error_description = description }, status);
	}
}
