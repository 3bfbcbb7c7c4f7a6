/*
 * Source-generated log methods that ContentSizeTracker.RecordSize calls after each push at or
 * above the warning threshold.
 */
using EPiServer.Core;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.Content;

/// <summary>
/// Strongly-typed log definitions (CA1848) for <see cref="ContentSizeTracker"/>.
/// </summary>
internal static partial class ContentSizeTrackerLoggerExtensions
{
    /// <summary>
    /// Used when the size is at or above the limit, which is the configured RequestMaxSize.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Content {ContentReference} serialized size {SizeInBytes} bytes exceeds Graph limit of {Limit} bytes.")]
    public static partial void ExceedsGraphLimit(
        this ILogger<ContentSizeTracker> logger,
        ContentReference contentReference,
        long sizeInBytes,
        long limit);

    /// <summary>
    /// Used for sizes from 70% of the limit up to just below it.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Content {ContentReference} serialized size {SizeInBytes} bytes is approaching Graph limit of {Limit} bytes.")]
    public static partial void ApproachingGraphLimit(
        this ILogger<ContentSizeTracker> logger,
        ContentReference contentReference,
        long sizeInBytes,
        long limit);
}
