using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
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
