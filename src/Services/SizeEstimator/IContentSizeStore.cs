/*
 * Defines the persisted size data for content and the async storage contract over it. Each record
 * is keyed by content GUID and holds a list of per-version byte sizes, a failed-attempt counter
 * and the last attempt time. The store reads one record, writes attempt state, drops versions,
 * lists retry candidates and the largest items, and reports counts and totals. Every member takes
 * a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Services.SizeEstimator;

/// <summary>
/// A single locale/version entry inside a <see cref="ContentSizeRecord"/>.
/// <see cref="Language"/> is stored as the raw EPiServer language-branch name
/// (e.g. <c>"en"</c>,  <c>"sv"</c>) so reads match the Graph index regardless of culture-to-language mapping.
/// </summary>
internal sealed record VersionSizeEntry(ContentReference ContentReference, string Language, long SizeInBytes);

/// <summary>
/// Per-content aggregated size record, persisted by <see cref="IContentSizeStore"/>.
/// <see cref="ContentGuid"/> is the stable primary key — it survives row count changes (live/draft/pending-live) as versions accumulate.
/// <see cref="FailedAttempts"/> and <see cref="LastAttemptedAt"/> are only meaningful while <see cref="Versions"/> is empty; both reset when the scanner successfully records any version.
/// </summary>
internal sealed record ContentSizeRecord(
    Guid ContentGuid,
    int FailedAttempts,
    DateTimeOffset LastAttemptedAt,
    IReadOnlyList<VersionSizeEntry> Versions);

/// <summary>
/// Storage contract for <see cref="ContentSizeRecord"/>. EPiServer.Data.Dynamic-backed implementation lives in <see cref="EpiContentSizeStore"/>; tests inject an in-memory fake.
/// </summary>
internal interface IContentSizeStore
{
    Task<ContentSizeRecord?> GetAsync(Guid contentGuid, CancellationToken cancellationToken);

    /// <summary>
    /// Takes only the attempt counter and time, with no version entries, so it sets attempt state
    /// under the same GUID that GetAsync reads.
    /// </summary>
    Task UpsertAsync(Guid contentGuid, int failedAttempts, DateTimeOffset lastAttemptedAt, CancellationToken cancellationToken);

    /// <summary>
    /// Removes a version from every <see cref="ContentSizeRecord"/> that references it. 
    /// Called from the destroyed-content handler. 
    /// No-op if no records reference the version.
    /// </summary>
    Task TryDeleteVersionAsync(ContentReference contentLink, CancellationToken cancellationToken);

    /// <summary>Lists records whose FailedAttempts is below <paramref name="maxAttempts"/> — the scanner's retry queue.</summary>
    Task<IReadOnlyList<ContentSizeRecord>> ListFailedRetryCandidatesAsync(int maxAttempts, CancellationToken cancellationToken);

    /// <summary>Top-N records by total size across all versions. Ordering: SUM(Versions.SizeInBytes) DESC, ContentGuid ASC for stability.</summary>
    Task<IReadOnlyList<ContentSizeRecord>> ListTopBytesAsync(int count, CancellationToken cancellationToken);

    Task<long> CountRecordsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Takes the same maxAttempts threshold as ListFailedRetryCandidatesAsync; pass the same value
    /// if the count should match that list.
    /// </summary>
    Task<long> CountFailedItemsAsync(int maxAttempts, CancellationToken cancellationToken);
    /// <summary>
    /// Returned as long because byte sums over many versions can pass int's 2,147,483,647 limit.
    /// </summary>
    Task<long> TotalBytesAsync(CancellationToken cancellationToken);
    Task ClearAllAsync(CancellationToken cancellationToken);
}
