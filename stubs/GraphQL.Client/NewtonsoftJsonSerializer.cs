// Stand-in for GraphQL.Client.Serializer.Newtonsoft (not served by NuGet): requests and answers through Newtonsoft.Json
// with settings the caller may extend (DrateMex.Net adds its TimeSpan converters). Variables go out in camelCase, as
// GraphQL names its arguments and fields.
using GraphQL.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace GraphQL.Client.Serializer.Newtonsoft
{
	public class NewtonsoftJsonSerializer : IGraphQLJsonSerializer
	{
		public NewtonsoftJsonSerializer()
			: this(new JsonSerializerSettings {
				ContractResolver = new CamelCasePropertyNamesContractResolver(),
				MissingMemberHandling = MissingMemberHandling.Ignore
			})
		{
		}

		public NewtonsoftJsonSerializer(JsonSerializerSettings jsonSerializerSettings)
		{
			JsonSerializerSettings = jsonSerializerSettings;
		}

		public JsonSerializerSettings JsonSerializerSettings { get; }

		public string SerializeRequest(GraphQLRequest request)
		{
			return JsonConvert.SerializeObject(request, JsonSerializerSettings);
		}

		public GraphQLResponse<T> DeserializeResponse<T>(string json)
		{
			return JsonConvert.DeserializeObject<GraphQLResponse<T>>(json, JsonSerializerSettings);
		}
	}
}
