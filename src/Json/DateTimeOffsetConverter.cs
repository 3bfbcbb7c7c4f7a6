/*
 * Writes DateTimeOffset values as UTC ISO 8601 strings with millisecond precision. Reading is not
 * supported.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Json;

internal class DateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// Not in use
    /// </summary>
    /// <exception cref="NotSupportedException"></exception>
    public override DateTimeOffset Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Write DateTimeOffset as UTC string
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        DateTimeOffset value,
        JsonSerializerOptions options)
    {
        // Example: 10:30:15.1234 at +02:00 becomes 08:30:15.123Z on the same day. The fff
        // specifier drops sub-millisecond digits without rounding, and the invariant culture keeps
        // ':' as the separator.
        writer.WriteStringValue(value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
    }
}
