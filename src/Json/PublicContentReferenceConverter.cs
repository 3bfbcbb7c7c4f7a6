/*
 * Writes a PublicContentReference to JSON as one plain string taken from its ToString result; the
 * converter only writes and never reads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Json;

/// <summary>
/// Converter that serializes <see cref="PublicContentReference" />
/// </summary>
internal class PublicContentReferenceConverter : JsonConverter<PublicContentReference>
{
    public override PublicContentReference? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Any attempt to deserialize this type with these options fails here.
        throw new NotSupportedException();
    }

    public override void Write(
        Utf8JsonWriter writer,
        PublicContentReference value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
