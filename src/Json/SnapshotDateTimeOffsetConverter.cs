/*
 * Writes DateTimeOffset values as invariant-culture strings with milliseconds and the offset;
 * reading always throws.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Json;

/// <summary>
/// Converter that serializes <see cref="DateTimeOffset"/>
/// </summary>
internal class SnapshotDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        // The fff specifier truncates rather than rounds, so 9.1239 seconds becomes 09.123, and K
        // writes the offset as +02:00 or +00:00.
        writer.WriteStringValue(value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture));
    }
}
