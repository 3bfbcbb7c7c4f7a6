/*
 * Writes a PublicVersionStatus value as a string: the member name from ToString, passed through
 * the ToPascalCase extension. Reading throws NotSupportedException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Json;

internal class PascalCasePublicVersionStatusConverter : JsonConverter<PublicVersionStatus>
{
    /// <summary>
    /// Not in use.
    /// </summary>
    public override PublicVersionStatus Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Write in pascal case.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        PublicVersionStatus value,
        JsonSerializerOptions options)
    {
        // A value with no named member becomes its number through ToString before the casing step.
        writer.WriteStringValue(value.ToString().ToPascalCase());
    }
}
