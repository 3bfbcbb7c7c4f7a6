/*
 * Writes an element node as one JSON object: its type, then each attribute as a property, then a
 * children array, with each value and child serialized by its runtime type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

/// <summary>
/// json output:
/// {
///   "type": "...",
///   "...attributes...": "...",
///   "...attributes...": "...",
///   "children": [
///   ]
/// }
/// </summary>
internal class StructuredElementNodeConverter : JsonConverter<StructuredElementNode>
{
	private const string TypePropertyKey = "type";


	public override StructuredElementNode? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		throw new NotSupportedException();
	}


	public override void Write(Utf8JsonWriter writer, StructuredElementNode value, JsonSerializerOptions options)
	{
		writer.WriteStartObject();

		writer.WritePropertyName(TypePropertyKey);
		writer.WriteStringValue(value.Type);

		// An attribute whose key is type in any casing is written with an underscore prefix, so
		// Type becomes _Type and does not clash with the node's own type property.
		foreach (KeyValuePair<string, object?> keyValuePair in value.Attributes)
		{
			// HACK: https://github.com/elastic/elasticsearch/issues/22508
			string key = TypePropertyKey.Equals(keyValuePair.Key, StringComparison.OrdinalIgnoreCase) ? "_" + keyValuePair.Key : keyValuePair.Key;
			writer.WritePropertyName(key);
			// A null attribute value is written as JSON null instead of being serialized, since
			// GetType cannot be called on null.
			if (keyValuePair.Value is not null)
			{
				JsonSerializer.Serialize(writer, keyValuePair.Value, keyValuePair.Value.GetType(), options);
			}
			else
			{
				writer.WriteNullValue();
			}
		}

		writer.WritePropertyName("children");

		writer.WriteStartArray();

		foreach (IStructuredNode child in value.Children)
		{
			JsonSerializer.Serialize(writer, child, child.GetType(), options);
		}

		writer.WriteEndArray();

		writer.WriteEndObject();
	}
}
