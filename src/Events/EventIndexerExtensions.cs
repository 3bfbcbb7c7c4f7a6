/*
 * Gives the event indexer's logger typed log calls whose bodies are generated from each
 * LoggerMessage attribute, which fixes the level and template; template placeholders bind to
 * parameters by name as structured properties.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.Events;

internal static partial class EventIndexerExtensions
{
    /// <summary>
    /// At Debug level the generated call returns early when Debug logging is disabled, so frequent
    /// changeset events cost little.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "'{eventName}' fired for {contentCount} changeset item(s).")]
    public static partial void ChangesetEventTriggered(this ILogger<EventIndexer> logger, string? eventName, int contentCount);

    /// <summary>
    /// The Exception parameter fills no placeholder; it is attached to the entry as its exception,
    /// keeping the stack trace.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "An exception occurred while handling the '{eventName}' event for content '{contentLink}'.")]
    public static partial void ContentEventHandlingFailed(this ILogger<EventIndexer> logger, Exception exception, string? eventName, EPiServer.Core.ContentReference? contentLink);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "{message}")]
    public static partial void Message(this ILogger<EventIndexer> logger, string? message);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Import completed with '{numberOfContentTypes}' content types and '{numberOfContentItems}' content items. Starting indexing.")]
    public static partial void ImportCompleted(this ILogger<EventIndexer> logger, int numberOfContentTypes, int numberOfContentItems);

    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "'{eventName}' fired for content '{contentLink}'")]
    public static partial void EventTriggered(this ILogger<EventIndexer> logger, string? eventName, EPiServer.Core.ContentReference? contentLink);

    /// <summary>
    /// The exception is recognized by its type, not its position, so listing it last still attaches
    /// it to the entry.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "{message}")]
    public static partial void SyncFailure(this ILogger<EventIndexer> logger, string? message, Exception exception);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "{message}")]
    public static partial void ServiceError(this ILogger<EventIndexer> logger, string? message);
}
