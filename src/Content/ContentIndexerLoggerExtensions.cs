/*
 * Source-generated log methods of ContentIndexer. Deletions are logged by the Guids of the items.
 */
using EPiServer.Core;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content;

internal static partial class ContentIndexerLoggerExtensions
{
    /// <summary>
    /// Logged at Debug. The generated body checks that Debug is enabled before it formats anything,
    /// so the reference list is only enumerated into the message when the entry is actually
    /// written.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "Start indexing content {ContentReferences}.")]
    public static partial void StartIndexing(this ILogger<ContentIndexer> logger, IEnumerable<IndexableContentReference> contentReferences);

    /// <summary>
    /// The public overloads take the deletion records and turn them into their Ids; overload
    /// resolution picks the private partial by its IEnumerable&lt;Guid&gt; parameter. Select is
    /// lazy, so the Ids are only read when the entry is formatted, and a lazily built items
    /// sequence is enumerated again at that point.
    /// </summary>
    public static void StartDeleting(this ILogger<ContentIndexer> logger, IEnumerable<DeletedContentVersion> items) => StartDeleting(logger, items.Select(i => i.Id));

    /// <summary>
    /// journalId is passed through as given; a null one appears as (null) in the message.
    /// </summary>
    public static void Deleted(this ILogger<ContentIndexer> logger, IEnumerable<DeletedContentVersion> items, string? journalId) => Deleted(logger, items.Select(i => i.Id), journalId);

    /// <summary>
    /// The exception goes into the entry's exception slot, not into the message text; only the Ids
    /// appear in the message.
    /// </summary>
    public static void FailedDeleting(this ILogger<ContentIndexer> logger, Exception exception, IEnumerable<DeletedContentVersion> items) => FailedDeleting(logger, exception, items.Select(i => i.Id));

    /// <summary>
    /// The same projection for whole items deleted by path, taking DeletedContent records instead
    /// of single versions.
    /// </summary>
    public static void StartDeletingByPath(this ILogger<ContentIndexer> logger, IEnumerable<DeletedContent> items) => StartDeletingByPath(logger, items.Select(i => i.Id));

    public static void DeletedByPath(this ILogger<ContentIndexer> logger, IEnumerable<DeletedContent> items, string? journalId) => DeletedByPath(logger, items.Select(i => i.Id), journalId);

    public static void FailedDeletingByPath(this ILogger<ContentIndexer> logger, Exception exception, IEnumerable<DeletedContent> items) => FailedDeletingByPath(logger, exception, items.Select(i => i.Id));

    [LoggerMessage(Level = LogLevel.Debug, Message = "Start deleting content versions {Ids}.")]
    private static partial void StartDeleting(this ILogger<ContentIndexer> logger, IEnumerable<Guid> ids);

    /// <summary>
    /// Logged at Information, unlike the Debug start entries, so finished deletions are still
    /// written when Debug is filtered out.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Deleted content versions {Ids}, journal {JournalId}.")]
    private static partial void Deleted(this ILogger<ContentIndexer> logger, IEnumerable<Guid> ids, string? journalId);

    [LoggerMessage(Level = LogLevel.Error, Message = "Failed deleting content versions {Ids}.")]
    private static partial void FailedDeleting(this ILogger<ContentIndexer> logger, Exception exception, IEnumerable<Guid> ids);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Start deleting content {Ids} by path.")]
    private static partial void StartDeletingByPath(this ILogger<ContentIndexer> logger, IEnumerable<Guid> ids);

    [LoggerMessage(Level = LogLevel.Information, Message = "Deleted content {Ids} by path, journal {JournalId}.")]
    private static partial void DeletedByPath(this ILogger<ContentIndexer> logger, IEnumerable<Guid> ids, string? journalId);

    [LoggerMessage(Level = LogLevel.Error, Message = "Failed deleting content {Ids} by path.")]
    private static partial void FailedDeletingByPath(this ILogger<ContentIndexer> logger, Exception exception, IEnumerable<Guid> ids);

    /// <summary>
    /// expiresAt may be null; it is then written as (null) in the warning.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Skipped indexing oversized content {ContentReference}: in cooldown until {ExpiresAt}.")]
    public static partial void OversizedContentSkipped(this ILogger<ContentIndexer> logger, ContentReference contentReference, DateTimeOffset? expiresAt);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Start extracting text from media {ContentReference}.")]
    public static partial void StartExtractingMediaData(this ILogger<ContentIndexer> logger, ContentReference contentReference);

    [LoggerMessage(Level = LogLevel.Error, Message = "Failed extracting text from media {ContentReference}.")]
    public static partial void FailedExtractingMediaData(this ILogger<ContentIndexer> logger, Exception exception, ContentReference contentReference);

    /// <summary>
    /// Takes the IndexableContentReference itself rather than a ContentReference, so the message
    /// shows whatever that type's ToString gives.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Failed converting content item {ContentReference}.")]
    public static partial void FailedConvertingContentItem(this ILogger<ContentIndexer> logger, Exception exception, IndexableContentReference contentReference);
}
