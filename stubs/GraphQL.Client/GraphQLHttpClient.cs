// Stand-in for GraphQL.Client.Http (GraphQL.Client, not served by NuGet): posts a request as JSON to the endpoint over
// the caller's HttpClient (its default headers carry the authorization) and reads the {data, errors} answer; an
// unsuccessful HTTP status throws GraphQLHttpRequestException with the answer's body.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GraphQL.Client.Http
{
	public class GraphQLHttpClientOptions
	{
		public Uri EndPoint { get; set; }
	}

	public class GraphQLHttpClient : IGraphQLClient, IDisposable
	{
		private readonly IGraphQLJsonSerializer serializer;
		private readonly bool disposeHttpClient;

		public GraphQLHttpClient(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer, HttpClient httpClient)
		{
			Options = options;
			this.serializer = serializer;
			HttpClient = httpClient;
		}

		public GraphQLHttpClient(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer)
			: this(options, serializer, new HttpClient())
		{
			disposeHttpClient = true;
		}

		public GraphQLHttpClientOptions Options { get; }

		public HttpClient HttpClient { get; }

		public Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default)
		{
			return Send<T>(request, cancellationToken);
		}

		// Over HTTP a mutation goes out exactly as a query does; the document says which it is.
		public Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default)
		{
			return Send<T>(request, cancellationToken);
		}

		private async Task<GraphQLResponse<T>> Send<T>(GraphQLRequest request, CancellationToken cancellationToken)
		{
			var body = new StringContent(serializer.SerializeRequest(request), Encoding.UTF8, "application/json");
			using (var message = new HttpRequestMessage(HttpMethod.Post, Options.EndPoint) { Content = body }) {
				message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				using (var response = await HttpClient.SendAsync(message, cancellationToken).ConfigureAwait(false)) {
					var content = response.Content == null
						? null
						: await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					if (!response.IsSuccessStatusCode)
						throw new GraphQLHttpRequestException(response.StatusCode, response.Headers, content);
					return serializer.DeserializeResponse<T>(content);
				}
			}
		}

		public void Dispose()
		{
			if (disposeHttpClient)
				HttpClient.Dispose();
		}
	}

	public class GraphQLHttpRequestException : Exception
	{
		public GraphQLHttpRequestException(HttpStatusCode statusCode, HttpResponseHeaders responseHeaders, string content)
			: base($"The HTTP request failed with status code {statusCode}")
		{
			StatusCode = statusCode;
			ResponseHeaders = responseHeaders;
			Content = content;
		}

		public HttpStatusCode StatusCode { get; }

		public HttpResponseHeaders ResponseHeaders { get; }

		// The answer's body, e.g. a {"errors": [...]} document.
		public string Content { get; }
	}
}
