/*
 * Defines the warning written when rich text nests deeper than the configured maximum. The content
 * reference arrives already formatted as a string, and the depth and the limit fill their
 * placeholders in order.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.Content.Mapping;

/// <summary>
/// Strongly typed log messages for <see cref="XhtmlStringMapper"/>.
/// </summary>
internal static partial class XhtmlStringMapperLoggerExtensions
{
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Rich text on content {ContentReference} has nesting depth {Depth} exceeding the configured maximum of {MaxDepth}; indexing HTML only and dropping structured JSON.")]
    public static partial void RichTextDepthExceeded(
        this ILogger<XhtmlStringMapper> logger,
        string contentReference,
        int depth,
        int maxDepth);
}
