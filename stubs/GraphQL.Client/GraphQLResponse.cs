// Stand-in for GraphQL.GraphQLResponse<T> and GraphQL.GraphQLError (GraphQL.Client, not served by NuGet): the
// {data, errors} answer of a GraphQL server.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GraphQL
{
	public class GraphQLResponse<T>
	{
		[JsonProperty("data")]
		public T Data { get; set; }

		[JsonProperty("errors")]
		public GraphQLError[] Errors { get; set; }
	}

	public class GraphQLError
	{
		[JsonProperty("message")]
		public string Message { get; set; }

		// Server-defined details, e.g. {"code": "UserError"}.
		[JsonProperty("extensions")]
		public Dictionary<string, object> Extensions { get; set; }
	}
}
