/*
 * Writes an indexed item's properties as JSON name-value pairs while enforcing the configured
 * request size limit. After each non-null value it measures the bytes that value added and logs
 * values over 1 MB. It throws ContentExceedsRequestSizeException as soon as the running total
 * passes RequestMaxSize, which ends serialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Json;

/// <summary>
/// Converts index request object to a json object.
/// </summary>
internal class IndexedContentPropertiesConverter : JsonConverter<IndexedContentProperties>
{
    private readonly IOptionsMonitor<GraphCmsOptions> _graphCmsOptions;
    private readonly ILogger<IndexedContentPropertiesConverter> _logger;
    private const long MaxPropertySize = 1024 * 1024; // 1MB
    private const long MaxPropertySizeWarning = 1024 * 1024 * 5; // 5MB

    public IndexedContentPropertiesConverter(IOptionsMonitor<GraphCmsOptions> graphCmsOptions, ILogger<IndexedContentPropertiesConverter> logger)
    {
        _graphCmsOptions = graphCmsOptions;
        _logger = logger;
    }

    /// <summary>
    /// Not in use.
    /// </summary>
    /// <exception cref="NotSupportedException"></exception>
    public override IndexedContentProperties Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Write property schema.
    /// </summary>
    /// <exception cref="ContentExceedsRequestSizeException"></exception>
    public override void Write(
        Utf8JsonWriter writer,
        IndexedContentProperties value,
        JsonSerializerOptions options)
    {
        // Counts everything the writer has produced, flushed or buffered, including what was
        // written before this converter ran, so the limit applies to the whole request body.
        long GetBytesWritten() => writer.BytesCommitted + writer.BytesPending;
        long bytesBeforeProperty = 0;
        long bytesWrittenInProperty = 0;

        // Read once per Write call, so a configuration change applies from the next item.
        var maxSize = _graphCmsOptions.CurrentValue.RequestMaxSize;

        foreach (var (propertyName, propertyValue) in value)
        {
            writer.WritePropertyName(propertyName);

            switch (propertyValue)
            {
                case not null:
                {
                    bytesBeforeProperty = GetBytesWritten();

                    // The runtime type is used, so the members of derived value types are written
                    // and not only those of the declared type.
                    JsonSerializer.Serialize(writer, propertyValue, propertyValue.GetType(), options);

                    bytesWrittenInProperty = GetBytesWritten() - bytesBeforeProperty;
                    if (bytesWrittenInProperty > MaxPropertySize)
                    {
                        // Example: a 3 MB value is logged at Information and a 6 MB value at
                        // Warning. A value of 1 MB or less is not logged.
                        _logger.PropertyTooLarge(bytesWrittenInProperty > MaxPropertySizeWarning ? LogLevel.Warning : LogLevel.Information, propertyName, bytesWrittenInProperty);
                    }

                    var bytesWritten = GetBytesWritten();
                    // The check runs after the value is fully written, so the exception reports a
                    // total that is already over the limit and names the property that crossed it.
                    if (bytesWritten > maxSize)
                    {
                        throw new ContentExceedsRequestSizeException(propertyName, bytesWritten, maxSize);
                    }
                }
                    break;
                default:
                    // Null values are written as JSON null and skip both size checks.
                    writer.WriteNullValue();
                    break;
            }
        }
    }
}

internal static partial class IndexedContentPropertiesConverterLoggerExtensions
{
    [LoggerMessage(Message = "Serialized property '{propertyName}' is {size} bytes.")]
    public static partial void PropertyTooLarge(this ILogger<IndexedContentPropertiesConverter> logger, LogLevel logLevel, string propertyName, long size);
}
