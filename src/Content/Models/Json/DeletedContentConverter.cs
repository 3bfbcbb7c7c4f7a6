/*
 * Serializes a deletion record as a paths array of field and value pairs that identify the item to
 * remove. The key is always written; the version and locale are written only when set. Reading is
 * not supported.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models.Json;

internal class DeletedContentConverter : JsonConverter<DeletedContent>
{
    public override DeletedContent Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    public override void Write(Utf8JsonWriter writer, DeletedContent value, JsonSerializerOptions options)
    {
        //{ "paths": [["_metadata.key", "id"], ["_metadata.version", "version"], ["_metadata.locale", "locale"]] }
        writer.WriteStartObject();
        writer.WritePropertyName("paths");

        writer.WriteStartArray(); // Start "paths" array

        // key
        writer.WriteStartArray();
        writer.WriteStringValue("_metadata.key");
        // The N format gives 32 hex digits without hyphens.
        writer.WriteStringValue(value.Id.ToString("N"));
        writer.WriteEndArray();

        // version
        if (value.Version.HasValue)
        {
            writer.WriteStartArray();
            writer.WriteStringValue("_metadata.version");
            // The invariant culture keeps the number's text the same under every server culture.
            writer.WriteStringValue(value.Version.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteEndArray();
        }

        // A null or empty locale is treated the same way and its pair is left out.
        if (!string.IsNullOrEmpty(value.Locale))
        {
            writer.WriteStartArray();
            writer.WriteStringValue("_metadata.locale");
            writer.WriteStringValue(value.Locale);
            writer.WriteEndArray();
        }

        writer.WriteEndArray(); // End "paths" array

        writer.WriteEndObject();
    }
}
