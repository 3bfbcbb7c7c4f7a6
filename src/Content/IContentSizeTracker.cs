/*
 * Tracks the serialized JSON sizes of content items, keyed by content reference, content GUID and
 * language. Entries can be removed by GUID or by reference, and removal by GUID can be narrowed by
 * language as well as by work ID. It also looks up a single record, answers a cooldown query and
 * exposes a warning threshold.
 */
using EPiServer.Core;
using Dalnonix.Graph.Cms.Services.SizeEstimator;

namespace Dalnonix.Graph.Cms.Content;

internal interface IContentSizeTracker
{
    /// <summary>
    /// Records the serialized JSON size for a content item.
    /// </summary>
    void RecordSize(ContentReference contentReference, Guid contentGuid, long sizeInBytes, string language);

    /// <summary>
    /// Removes all tracked entries for a content item by GUID.
    /// When workId is provided, only removes the entry for that specific work ID.
    /// </summary>
    void Remove(Guid contentGuid, int? workId = null, string? language = null);

    /// <summary>
    /// Removes all tracked entries for a content item.
    /// </summary>
    void Remove(ContentReference contentReference);

    /// <summary>
    /// Gets the tracked size record, or null if not tracked.
    /// </summary>
    ContentSizeRecord? GetRecord(ContentReference contentReference);

    /// <summary>
    /// Gets the cooldown expiry time if the item is still cooling down.
    /// </summary>
    DateTimeOffset? GetCooldownExpiry(ContentReference contentReference);

    /// <summary>
    /// Gets the configured warning threshold.
    /// </summary>
    int WarningThreshold { get; }
}
