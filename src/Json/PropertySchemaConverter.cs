/*
 * Writes a property schema as an object whose type string uses GraphQL-style ! markers for
 * non-null. It is followed by a ref to the target type for references, or by the searchable and
 * index flags otherwise. Reading is not supported.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Json;

/// <summary>
/// Converts property schema to a json object.
/// </summary>
internal class PropertySchemaConverter : JsonConverter<PropertySchema>
{
    private const string NonNull = "!";

    /// <summary>
    /// Not in use.
    /// </summary>
    /// <exception cref="NotSupportedException"></exception>
    public override PropertySchema? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Write property schema.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        PropertySchema value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        writer.WriteString("type", ResolveNullability(value));

        if (value.PropertyDefinition is GraphReferenceProperty reference)
        {
            writer.WritePropertyName("ref");

            writer.WriteStartObject();

            writer.WriteString("type", reference.GraphRefType);
            // References carry the literal id "_id" and no searchable or index flags.
            writer.WriteString("id", "_id");

            writer.WriteEndObject();
        }
        else
        {
            writer.WriteBoolean("searchable", value.Searchable);
            writer.WriteBoolean("index", value.Indexable);
        }

        writer.WriteEndObject();
    }

    private string ResolveNullability(PropertySchema propertySchema)
    {
        // Example with RawType "String": required gives "String!", or "[String!]!" as a list.
        if (propertySchema.Required)
        {
            return propertySchema.IsList
                ? $"[{propertySchema.RawType}{NonNull}]{NonNull}"
                : $"{propertySchema.RawType}{NonNull}";
        }

        // List items are marked non-null even when the property is optional: an optional list
        // gives "[String!]", and an optional single value gives plain "String".
        return propertySchema.IsList
            ? $"[{propertySchema.RawType}{NonNull}]"
            : propertySchema.RawType;
    }
}
