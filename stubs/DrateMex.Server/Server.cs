// Stand-in for the company server (a server program that can't be had): an HttpListener on 127.0.0.1 that answers
// the calls of DrateMex.Net from what it holds, per run and in memory. Base URLs it gives out in Status:
// "/" (Default), "long/" (LongRequest), "service/" (Service, GraphQL at service/graphql), "api/" (Api GraphQL),
// "reservation/" (Reservation GraphQL), "auth/" (identity server, auth/connect/token).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using DrateMex.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrateMex.Server
{
	public partial class Server : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly object sync = new object();
		private uint lastUserId;

		public Server(int port)
		{
			Port = port;
			Url = new Uri($"http://127.0.0.1:{port}/");
			listener.Prefixes.Add(Url.ToString());
		}

		public int Port { get; }
		public Uri Url { get; }
		public List<ServerUser> Users { get; } = new List<ServerUser>();
		// The last code "sent" by SMS, by the name or number the client gave (no SMS leaves this server).
		public Dictionary<string, string> SmsCodes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// Bearer tokens issued by auth/connect/token; clearing it makes the GraphQL Api/Reservation routes answer 401.
		public Dictionary<string, ServerUser> AccessTokens { get; } = new Dictionary<string, ServerUser>();

		public Server Start()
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

		public ServerUser AddUser(string identity, string password, string name = null, string phone = null,
			bool phoneConfirmationRequired = false, uint homeAppId = 0, params string[] permissions)
		{
			lock (sync) {
				var user = new ServerUser {
					Id = ++lastUserId, Identity = identity, Password = password, Name = name ?? identity, Phone = phone,
					PhoneConfirmationRequired = phoneConfirmationRequired, HomeAppId = homeAppId,
				};
				user.Permissions.AddRange(permissions);
				Users.Add(user);
				return user;
			}
		}

		// A copy of the program (App) the user may work in; User/SearchAppIds lists them.
		public void AddApp(string identity, uint appId, string appName)
		{
			lock (sync)
				FindUser(identity).Apps[appId] = appName;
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
				lock (sync)
					answer = Route(context.Request);
			}
			catch (HttpError e) {
				answer = Answer.Json(e.Message, e.Status);
			}
			catch (Exception e) {
				Console.Error.WriteLine($"{context.Request.Url}: {e}");
				answer = Answer.Json(e.Message, 500);
			}
			try {
				var response = context.Response;
				response.StatusCode = answer.Status;
				if (answer.Status == 401)
					response.AddHeader("WWW-Authenticate", "Basic realm=\"DrateMex\"");
				if (answer.Body != null) {
					response.ContentType = answer.ContentType;
					response.ContentLength64 = answer.Body.Length;
					response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
				}
				response.Close();
			}
			catch (Exception) {
				// the client went away
			}
		}

		private Answer Route(HttpListenerRequest request)
		{
			var path = request.Url.AbsolutePath.TrimStart('/').ToLowerInvariant();
			byte[] body;
			using (var memory = new MemoryStream()) {
				request.InputStream.CopyTo(memory);
				body = memory.ToArray();
			}
			string Text() => Encoding.UTF8.GetString(body);
			JToken Json() => body.Length == 0 ? JValue.CreateNull() : JToken.Parse(Text());

			if (request.HttpMethod == "GET" && path == "status")
				return Answer.Json(new StatusResponse {
					Url = Url, LongRequestUrl = new Uri(Url, "long/"), ServiceUrl = new Uri(Url, "service/"),
					ApiUrl = new Uri(Url, "api/"), ReservationApiUrl = new Uri(Url, "reservation/"),
					IdentityServerUrl = new Uri(Url, "auth/"),
				});
			if (request.HttpMethod != "POST")
				throw new HttpError(405, "Метод не поддерживается");
			switch (path) {
				case "identity/auth": return Auth((JObject)Json());
				case "identity/reset": return Reset((string)Json());
				case "identity/confirm": return Confirm((JObject)Json());
				case "identity/sendsmscode": return SendSmsCode((JObject)Json());
				case "identity/confirmphonenumber": return ConfirmPhoneNumber((JObject)Json());
				case "auth/connect/token": return IssueToken(HttpUtility.ParseQueryString(Text()));
				case "api/":
				case "reservation/":
					var bearer = request.Headers["Authorization"];
					if (bearer == null || !bearer.StartsWith("Bearer ") || !AccessTokens.ContainsKey(bearer.Substring(7)))
						return new Answer { Status = 401 };
					return GraphQL((JObject)Json(), null);
			}
			var user = BasicUser(request);
			if (user == null)
				return new Answer { Status = 401 };
			uint.TryParse(request.Headers["App-Id"], out var appId);
			switch (path) {
				case "user/searchappids":
					return Answer.Json(user.Apps.Select(x => new { AppId = x.Key, user.Name, AppName = x.Value }).ToList());
				case "user/tryupdateaddress":
					user.PendingAddress = (string)Json();
					user.AddressCode = SendCode(user.PendingAddress);
					return Answer.NoContent;
				case "user/confirmaddress":
					CheckCode(user.AddressCode, (string)Json());
					user.Phone = user.PendingAddress;
					user.AddressCode = null;
					return Answer.Json(Attr(user));
				case "checkvideos": return CheckVideo(request.ContentType, body);
				case "operationreport/search": return Answer.Json(SearchOperations((JObject)Json()));
				case "report": return Answer.Json(MovementReport((JObject)Json()));
				case "stocks/search": return Answer.Json(SearchStocks((string)Json()));
				case "long/stocks": return Exchange(request.Headers["Request-Token"], body);
				case "long/update/bin": return UpdateBin((JObject)Json());
				case "long/update/data": return Download(x => true, null, Copy(appId));
				case "service/graphql": return GraphQL((JObject)Json(), appId);
			}
			throw new HttpError(404, $"Нет такого запроса: {request.Url.AbsolutePath}");
		}

		private ServerUser BasicUser(HttpListenerRequest request)
		{
			var header = request.Headers["Authorization"];
			if (header == null || !header.StartsWith("Basic "))
				return null;
			var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
			var split = pair.IndexOf(':');
			if (split < 0)
				return null;
			var user = FindUser(pair.Substring(0, split));
			return user != null && !user.Disabled && user.Password == pair.Substring(split + 1) ? user : null;
		}

		private ServerUser FindUser(string name)
		{
			return Users.FirstOrDefault(x => String.Equals(x.Identity, name, StringComparison.OrdinalIgnoreCase))
				?? Users.FirstOrDefault(x => x.Phone != null && x.Phone == name);
		}

		private ServerUser FindUser(uint id)
		{
			return Users.FirstOrDefault(x => x.Id == id) ?? throw new HttpError(404, "Пользователь не найден");
		}

		// Sign-in by identity or phone number: {Name, Password} from the first login, {Identity, Value} from the
		// employee screen.
		private Answer Auth(JObject body)
		{
			var user = FindUser((string)(body["Name"] ?? body["Identity"]));
			if (user == null || user.Password != (string)(body["Password"] ?? body["Value"]))
				throw new HttpError(401, "Неверное имя пользователя или пароль");
			if (user.Disabled)
				throw new HttpError(403, "Пользователь заблокирован");
			return Answer.Json(Attr(user));
		}

		private Answer Reset(string name)
		{
			var user = FindUser(name) ?? throw new HttpError(404, "Пользователь не найден");
			user.ResetCode = SendCode(name);
			return Answer.NoContent;
		}

		// The right code gives the user a new password, sent back in the answer.
		private Answer Confirm(JObject body)
		{
			var user = FindUser((string)body["Name"]) ?? throw new HttpError(404, "Пользователь не найден");
			CheckCode(user.ResetCode, (string)body["Code"]);
			user.ResetCode = null;
			user.Password = RandomHex(4);
			var attr = Attr(user);
			attr.Password = user.Password;
			return Answer.Json(attr);
		}

		private Answer SendSmsCode(JObject body)
		{
			var user = FindUser((uint)body["LoginId"]);
			user.PendingPhone = (string)body["Name"];
			user.PhoneCode = SendCode(user.PendingPhone);
			return Answer.NoContent;
		}

		private Answer ConfirmPhoneNumber(JObject body)
		{
			var user = FindUser((uint)body["LoginId"]);
			var number = (string)(body["Number"] ?? body["Name"]);
			if (number != user.PendingPhone)
				throw new HttpError(400, "Код отправлялся на другой номер");
			CheckCode(user.PhoneCode, (string)body["Code"]);
			user.Phone = number;
			user.PhoneCode = null;
			user.PhoneConfirmationRequired = false;
			return Answer.Json(Attr(user));
		}

		// OAuth2 password grant: a random bearer token for the GraphQL Api and Reservation routes.
		private Answer IssueToken(System.Collections.Specialized.NameValueCollection form)
		{
			if (form["grant_type"] != "password")
				return Answer.Json(new { error = "unsupported_grant_type" }, 400);
			var user = FindUser(form["username"] ?? "");
			if (user == null || user.Disabled || user.Password != form["password"])
				return Answer.Json(new { error = "invalid_grant" }, 400);
			var token = RandomHex(32);
			AccessTokens[token] = user;
			return Answer.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
		}

		private UserAttr Attr(ServerUser user)
		{
			var attr = new UserAttr {
				Id = user.Id, Identity = user.Identity, Name = user.Name, Disabled = user.Disabled,
				PhoneConfirmationRequired = user.PhoneConfirmationRequired, HomeAppId = user.HomeAppId,
			};
			attr.Permissions.AddRange(user.Permissions.Select((x, i) => new PermissionAttr { Id = (uint)i + 1, Name = x }));
			return attr;
		}

		private string SendCode(string to)
		{
			var code = (BitConverter.ToUInt32(RandomBytes(4), 0) % 900000 + 100000).ToString();
			SmsCodes[to ?? ""] = code;
			// No message is sent: the code is shown on the console, for whoever runs the stand-in.
			Console.WriteLine($"Код подтверждения для {to}: {code}");
			return code;
		}

		private static void CheckCode(string expected, string code)
		{
			if (expected == null || expected != code?.Trim())
				throw new HttpError(400, "Неверный код подтверждения");
		}

		private static byte[] RandomBytes(int count)
		{
			var bytes = new byte[count];
			using (var random = RandomNumberGenerator.Create())
				random.GetBytes(bytes);
			return bytes;
		}

		private static string RandomHex(int bytes) => BitConverter.ToString(RandomBytes(bytes)).Replace("-", "").ToLowerInvariant();
	}

	public class ServerUser
	{
		public uint Id { get; set; }
		public string Identity { get; set; }
		public string Name { get; set; }
		public string Password { get; set; }
		public string Phone { get; set; }
		public bool PhoneConfirmationRequired { get; set; }
		public bool Disabled { get; set; }
		public uint HomeAppId { get; set; }
		public List<string> Permissions { get; } = new List<string>();
		public Dictionary<uint, string> Apps { get; } = new Dictionary<uint, string>();
		internal string ResetCode, PhoneCode, PendingPhone, AddressCode, PendingAddress;
	}

	internal class HttpError : Exception
	{
		public HttpError(int status, string message) : base(message)
		{
			Status = status;
		}

		public int Status { get; }
	}

	internal class Answer
	{
		public int Status = 200;
		public byte[] Body;
		public string ContentType;

		public static Answer NoContent => new Answer { Status = 204 };

		public static Answer Json(object value, int status = 200) => new Answer {
			Status = status, ContentType = "application/json; charset=utf-8",
			Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)),
		};

		public static Answer Zip(byte[] zip) => new Answer { Body = zip, ContentType = "application/zip" };
	}
}
