/*
 * Writes a list of content schemas as one JSON object keyed by each schema's Name, with each value
 * serialized through the same options; reading is not supported.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Json;

/// <summary>
/// Converter that converts list of schemas to a dictionary with key="&lt;content type name&gt;" value=&lt;content type/>
/// </summary>
internal class SchemaListAsDictionaryConverter : JsonConverter<List<ContentSchema>>
{
    public override List<ContentSchema>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    public override void Write(
        Utf8JsonWriter writer,
        List<ContentSchema> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        foreach (var schema in value)
        {
            // Names are written exactly as given, so two schemas sharing a Name produce repeated
            // keys in the output object.
            writer.WritePropertyName(schema.Name);
            JsonSerializer.Serialize(writer, schema, options);
        }

        writer.WriteEndObject();
    }
}
