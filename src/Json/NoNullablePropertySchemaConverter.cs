/*
 * Writes a property schema with list types in brackets and no non-null markers, ignoring Required.
 * Reference properties get a ref object instead of the search flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Json;

internal class NoNullablePropertySchemaConverter : JsonConverter<PropertySchema>
{
    public override PropertySchema? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    public override void Write(
        Utf8JsonWriter writer,
        PropertySchema value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        // Example: RawType "String" writes "String", or "[String]" when IsList is set.
        var type = value.IsList ? $"[{value.RawType}]" : value.RawType;

        writer.WriteString("type", type);

        if (value.PropertyDefinition is GraphReferenceProperty reference)
        {
            writer.WritePropertyName("ref");

            writer.WriteStartObject();

            writer.WriteString("type", reference.GraphRefType);
            // A reference writes the literal id "_id" and omits the searchable and index flags.
            writer.WriteString("id", $"_id");

            writer.WriteEndObject();
        }
        else
        {
            writer.WriteBoolean("searchable", value.Searchable);
            writer.WriteBoolean("index", value.Indexable);
        }

        writer.WriteEndObject();
    }
}
