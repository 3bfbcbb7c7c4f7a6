/*
 * Writes a text node as a flat JSON object: the text property followed by each formatting entry as
 * a sibling property.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

/// <summary>
/// json output:
/// {
///   "text": "...",
///   "...formatting...": "...",
///   "...formatting...": "..."
/// }
/// </summary>
internal class StructuredTextNodeConverter : JsonConverter<StructuredTextNode>
{
	public override StructuredTextNode? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		throw new NotSupportedException();
	}


	public override void Write(Utf8JsonWriter writer, StructuredTextNode value, JsonSerializerOptions options)
	{
		writer.WriteStartObject();

		writer.WritePropertyName("text");
		writer.WriteStringValue(value.Text);

		foreach (KeyValuePair<string, object?> item in value.Formatting)
		{
			writer.WritePropertyName(item.Key);
			// Values are assumed non-null; the parser stores true for every flag it sets, so each
			// flag is written as a JSON boolean.
			JsonSerializer.Serialize(writer, item.Value, item.Value!.GetType(), options);
		}

		writer.WriteEndObject();
	}
}
