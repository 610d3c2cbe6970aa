// Stand-in for GraphQL.GraphQLRequest (GraphQL.Client, not served by NuGet): the query document, its variables and
// the optional operation name, posted as {query, variables, operationName}.
using Newtonsoft.Json;

namespace GraphQL
{
	public class GraphQLRequest
	{
		[JsonProperty("query")]
		public string Query { get; set; }

		[JsonProperty("variables")]
		public object Variables { get; set; }

		[JsonProperty("operationName", NullValueHandling = NullValueHandling.Ignore)]
		public string OperationName { get; set; }
	}
}
