/*
 * Writes each content schema as a keyed entry holding its abstract flag, base type, help text and
 * properties. The properties are serialized with the same options, so registered property
 * converters apply. An empty list gives {}.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Json;

/// <summary>
/// Converts a list of <see cref="ContentSchema"/> to a JSON object with content type names as properties.
/// This is the format expected by the indexing service.
/// </summary>
/// <example>
/// Input: [{ Name: "Article", ContentType: ["Page"], Properties: {...} }]
/// Output: { "Article": { "base": "Page", "properties": {...} } }
/// </example>
internal class SchemaListAsPropertyConverter : JsonConverter<List<ContentSchema>>
{
    /// <summary>
    /// Not in use.
    /// </summary>
    public override List<ContentSchema>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Write schema list as property dictionary.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        List<ContentSchema> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var contentSchema in value)
        {
            writer.WritePropertyName(contentSchema.Name);
            writer.WriteStartObject();

            // The abstract key is written only when true, so concrete types omit it.
            if (contentSchema.Abstract)
            {
                writer.WritePropertyName("abstract");
                writer.WriteBooleanValue(true);
            }

            // Only the first content type becomes the base. For example, ["Page", "Content"]
            // writes base "Page" and drops the rest, and an empty list omits the key.
            if (contentSchema.ContentType.Any())
            {
                writer.WritePropertyName("base");
                writer.WriteStringValue(contentSchema.ContentType.First());
            }

            writer.WritePropertyName("helpText");
            // Always written. A null description becomes JSON null.
            writer.WriteStringValue(contentSchema.Description);

            writer.WritePropertyName("properties");
            // Uses the caller's options, so whichever PropertySchema converter is registered there
            // decides how each property is written.
            JsonSerializer.Serialize(writer, contentSchema.Properties, options);

            writer.WriteEndObject();
        }

        writer.WriteEndObject();
    }
}
