// Stand-in for the GraphQL client contract of GraphQL.Client (not served by NuGet): what DrateMex.Net sends through
// GraphQLHttpClient, and how requests and answers are turned into JSON.
using System.Threading;
using System.Threading.Tasks;

namespace GraphQL.Client
{
	public interface IGraphQLClient
	{
		Task<GraphQLResponse<T>> SendQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default);

		Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default);
	}

	public interface IGraphQLJsonSerializer
	{
		string SerializeRequest(GraphQLRequest request);

		GraphQLResponse<T> DeserializeResponse<T>(string json);
	}
}
