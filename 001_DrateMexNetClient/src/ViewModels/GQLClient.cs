/*
 * Sends GraphQL queries and mutations over one shared HttpClient to an endpoint picked by the
 * client type from a remote config that is fetched once and then cached. Api and Reservation
 * clients put a bearer token on that HttpClient and renew it once its hour has passed. Service
 * clients instead build the HttpClient from a handler with the settings' proxy, optional login
 * credentials, the settings' handlers plus a progress handler, and an App-Id header. GraphQL
 * errors in a response become one exception whose message lists them all.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using Common.Tools;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// Each call to GetGraphQLHttpClient returns a new GraphQLHttpClient wrapping the same
	/// HttpClient, so token and default headers carry over between requests.
	/// </summary>
	public class GQLClient
	{
		private string accessToken;
		/// <summary>
		/// Set when a token is fetched; with accessTokenLifeHoursDuration it decides when the token
		/// is renewed.
		/// </summary>
		private DateTime currentAccessTokenLifeBegin;
		private uint accessTokenLifeHoursDuration = 1;
		private HttpClient client = new HttpClient();
		private Contract.StatusResponse remoteConfig;
		private Login login;
		/// <summary>
		/// Called by GetRemoteConfig only while remoteConfig is null.
		/// </summary>
		private Func<Task<Contract.StatusResponse>> getRemoteConfig;

		public string ErrorMessage { get; set; } = "Не удалось выполнить обновление данных";

		protected GQLClient(GQLClientType type, Login login, Func<Task<Contract.StatusResponse>> getRemoteConfig)
		{
			Type = type;
			this.login = login;
			this.getRemoteConfig = getRemoteConfig;
		}

		public GQLClient(Login login, Func<Task<Contract.StatusResponse>> getRemoteConfig) : this(GQLClientType.Api, login, getRemoteConfig)
		{
		}

		public GQLClient(GQLClientType type, Login login, Models.App app, Settings settings, Func<Task<Contract.StatusResponse>> getRemoteConfig) : this(type, login, getRemoteConfig)
		{
			// Api and Reservation clients keep the plain HttpClient created in the field
			// initializer.
			if (Type == GQLClientType.Service) {
				var httpClientHandler = new HttpClientHandler {
					Proxy = settings.GetProxy(),
					ClientCertificateOptions = ClientCertificateOption.Manual,
					ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, cetChain, policyErrors) => policyErrors == SslPolicyErrors.None
				};
				// Without a login, no credentials are set and requests go out without them.
				if (login != null) {
					httpClientHandler.PreAuthenticate = true;
					httpClientHandler.Credentials = new System.Net.NetworkCredential(login.Identity, login.Password);
				}
				var progress = new ProgressMessageHandler();
				var handlers = settings.Handlers()
					.Concat(new [] { progress })
					.ToArray();

				// The settings' handlers come first and the progress handler is last in the
				// pipeline, just before httpClientHandler.
				client = HttpClientFactory.Create(httpClientHandler, handlers);
				if (app != null)
					client.DefaultRequestHeaders.Add("App-Id", app.Id.ToString());
			}
		}

		public GQLClientType Type { get; private set; }

		public bool EndUserError { get; set; }

		public virtual async Task<T> GraphQLQuery<T>(GraphQLRequest request, CancellationToken token)
		{
			var httpClient = await GetGraphQLHttpClient();
			var result = await httpClient.SendQueryAsync<T>(request, token);
			// Messages are joined with ", ", so errors "a" and "b" give ErrorMessage followed by "
			// a, b".
			if (result.Errors != null && result.Errors.Length > 0) {
				// EndUserError selects EndUserException over a plain Exception; the message is the
				// same either way.
				if (EndUserError)
					throw new EndUserException(ErrorMessage + " " + result.Errors.Implode(x => x.Message, ", "));
				throw new Exception(ErrorMessage + " " + result.Errors.Implode(x => x.Message, ", "));
			}
			return result.Data;
		}

		public virtual async Task<T> GraphQLMutation<T>(GraphQLRequest request, CancellationToken token = default)
		{
			var httpClient = await GetGraphQLHttpClient();
			var result = await httpClient.SendMutationAsync<T>(request, token);
			if (result.Errors != null && result.Errors.Length > 0) {
				if (EndUserError)
					throw new EndUserException(ErrorMessage + " " + result.Errors.Implode(x => x.Message, ", "));
				throw new Exception(ErrorMessage + " " + result.Errors.Implode(x => x.Message, ", "));
			}
			return result.Data;
		}

		public static string GetQuery(string name)
		{
			// For name "Orders" this reads the embedded resource
			// DrateMex.Net.Client.GraphQL.Orders.graphql.
			var resourcePath = $"DrateMex.Net.Client.GraphQL.{name}.graphql";
			var stream = typeof(GQLClient).Assembly.GetManifestResourceStream(resourcePath);
			var streamReader = new StreamReader(stream);
			return streamReader.ReadToEnd();
		}

		protected async Task<GraphQLHttpClient> GetGraphQLHttpClient()
		{
			remoteConfig = await GetRemoteConfig();

			Uri url;
			switch (Type) {
				case GQLClientType.Api:
					url = remoteConfig.ApiUrl;
					break;
				case GQLClientType.Reservation:
					url = remoteConfig.ReservationApiUrl;
					break;
				case GQLClientType.Service:
					url = new Uri(remoteConfig.GetUrl(Contract.UrlType.Service), "graphql");
					break;
				default:
					throw new NotImplementedException();
			}

			if (Type != GQLClientType.Service) {
				// A token taken at 10:00 is reused until 11:00; the first call after that fetches
				// a new one.
				if (accessToken is null || currentAccessTokenLifeBegin.AddHours(accessTokenLifeHoursDuration) < SystemTime2.Now())
				{
					accessToken = await UpdateCommand.GetAccessToken(client, remoteConfig.IdentityServerUrl.ToString(), login);
					currentAccessTokenLifeBegin = SystemTime2.Now();
					// Clearing first means only the new Authorization header is sent.
					client.DefaultRequestHeaders.Clear();
					client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
				}
			}
			var serializer = new NewtonsoftJsonSerializer();
			// These converters let TimeSpan and nullable TimeSpan values pass through responses
			// and variables.
			serializer.JsonSerializerSettings.Converters.Add(new Graphql.TimespanConverter());
			serializer.JsonSerializerSettings.Converters.Add(new Graphql.NullableTimespanConverter());
			return new GraphQLHttpClient(new GraphQLHttpClientOptions {
				EndPoint = url },
				serializer,
				client);
		}

		public async Task<Contract.StatusResponse> GetRemoteConfig()
		{
			if (remoteConfig is null)
				remoteConfig = await getRemoteConfig();
			return remoteConfig;
		}
	}
}
