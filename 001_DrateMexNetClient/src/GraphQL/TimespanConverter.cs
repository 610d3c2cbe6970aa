/*
 * Newtonsoft.Json converters that read and write TimeSpan and nullable TimeSpan as ISO 8601
 * duration strings through XmlConvert, so 2.5 seconds is written as "PT2.5S".
 */
using System;
using System.Xml;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Graphql
{
	// A GraphQL TimeSpan travels as an ISO 8601 duration ("PT1H30M"), not as "01:30:00".
	public class TimespanConverter : JsonConverter<TimeSpan>
	{
		public override TimeSpan ReadJson(JsonReader reader, Type objectType, TimeSpan existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			// The token's value is cast to string, so a non-string token cannot be read here.
			return XmlConvert.ToTimeSpan((string)reader.Value);
		}

		public override void WriteJson(JsonWriter writer, TimeSpan value, JsonSerializer serializer)
		{
			writer.WriteValue(XmlConvert.ToString(value));
		}
	}

	public class NullableTimespanConverter : JsonConverter<TimeSpan?>
	{
		public override TimeSpan? ReadJson(JsonReader reader, Type objectType, TimeSpan? existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			// A JSON null becomes a null TimeSpan? before it can reach XmlConvert.
			if (reader.TokenType == JsonToken.Null)
				return null;
			return XmlConvert.ToTimeSpan((string)reader.Value);
		}

		public override void WriteJson(JsonWriter writer, TimeSpan? value, JsonSerializer serializer)
		{
			if (value == null)
				writer.WriteNull();
			else
				writer.WriteValue(XmlConvert.ToString(value.Value));
		}
	}
}
