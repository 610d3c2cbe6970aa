using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Models;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Helpers
{
	public static class HttpHelper
	{
		// Posts the body as JSON to the api path of the client's base address.
		public static async Task PostApi(this HttpClient client, string path, object body, CancellationToken token)
		{
			using (var response = await client.PostAsJsonAsync(path, body, token))
				await EnsureSuccess(response);
		}

		public static async Task<T> PostApi<T>(this HttpClient client, string path, object body, CancellationToken token)
		{
			using (var response = await client.PostAsJsonAsync(path, body, token)) {
				await EnsureSuccess(response);
				return await response.Content.ReadAsAsync<T>(token);
			}
		}

		// The server's status answer: where the other services are (GET Status on Config.BaseUrl). The install token
		// of the workstation goes along, so the server can send each installation to its own services.
		public static StatusResponse GetRemoteConfig(Settings settings, NotifyValue<LocalSettings> localSettings, Config.Config config)
		{
			var handler = new HttpClientHandler {
				Proxy = settings?.GetProxy()
			};
			using (var client = new HttpClient(handler)) {
				client.BaseAddress = config.BaseUrl;
				client.Timeout = TimeSpan.FromSeconds(30);
				var token = localSettings?.Value?.GetClientToken();
				if (!string.IsNullOrEmpty(token))
					client.DefaultRequestHeaders.Add("Client-Token", token);
				using (var response = client.GetAsync("Status").GetAwaiter().GetResult()) {
					EnsureSuccess(response).GetAwaiter().GetResult();
					return response.Content.ReadAsAsync<StatusResponse>().GetAwaiter().GetResult();
				}
			}
		}

		// A refusal of the server (4xx) carries the text for the user in its body, as a JSON string or plain text.
		private static async Task EnsureSuccess(HttpResponseMessage response)
		{
			if (response.IsSuccessStatusCode)
				return;
			var text = response.Content == null ? null : await response.Content.ReadAsStringAsync();
			if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500 && !string.IsNullOrWhiteSpace(text)) {
				try {
					text = JsonConvert.DeserializeObject<string>(text) ?? text;
				}
				catch (JsonException) {
				}
				throw new EndUserException(text);
			}
			throw new HttpRequestException($"Сервер ответил {(int)response.StatusCode} {response.ReasonPhrase} на {response.RequestMessage?.RequestUri}");
		}
	}
}
