/*
 * Declares the source-generated log message ContentReferenceIndexer uses when content from an
 * external provider fails to load.
 */
using EPiServer.Core;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal static partial class ContentReferenceIndexerExtensions
{
    /// <summary>
    /// Records both the reference and the property key it came from.
    /// </summary>
    [LoggerMessage(
        EventId = 2115360544,
        Level = LogLevel.Information,
        Message = "Failed loading external content {contentReference} in property {key}.")]
    public static partial void FailedLoadingExternalContent(
        this ILogger<ContentReferenceIndexer> logger,
        ContentReference contentReference,
        string key);
}
