/*
 * Keeps one record per content item, shared by all of its versions. The record lists the size of
 * each pushed version that reached the warning threshold, plus a count of consecutive oversized
 * pushes and the time of the last one. RecordSize adds or replaces a version entry when a push is
 * large and drops it when the push is small, the Remove overloads drop entries or whole records,
 * and GetCooldownExpiry turns the failure count into a retry delay. Every write goes through
 * Update, which locks the per-content slot and deletes the slot once its record holds no versions;
 * GetRecord reads without locking.
 */
using EPiServer.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Services.SizeEstimator;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.Graph.Cms.Content;

/// <summary>
/// Default <see cref="IContentSizeTracker"/> implementation: a process-wide concurrent registry
/// of <see cref="ContentSizeRecord"/> per content, plus the push classification
/// (near limit at 70% of the request limit; a failed push only when the content exceeds it).
/// </summary>
internal sealed class ContentSizeTracker : IContentSizeTracker
{
    // Fractions of the configured maximum cooldown, indexed by the number of consecutive failures.
    private static readonly double[] TierFractions = { 1.0 / 60, 1.0 / 12, 1.0 / 4, 1.0 / 2, 1.0 };


    private IOptionsMonitor<GraphCmsOptions> _options;
    private ILogger<ContentSizeTracker> _logger;

    // keyed on base content using version-insensitive ContentReferenceComparer so all versions map to the same size record
    private readonly ConcurrentDictionary<ContentReference, Slot> _slots;

    // Per-content serialization point for read-modify-write updates. ConcurrentDictionary's
    // Factory overloads call the factory delegate outside the dictionary's internal lock, so
    // GetOrAdd + TryRemove + TryUpdate compound operations are inherently non-atomic — two
    // concurrent pushes can race. This wrapper closes that window by serializing mutations per slot,
    // while readers use the volatile-read property and don't take the lock.
    private sealed class Slot
    {
        private ContentSizeRecord _record;
        /// <summary>
        /// Volatile access lets GetRecord and the scan in Remove read the latest record without
        /// taking the slot lock.
        /// </summary>
        public ContentSizeRecord Record { get => System.Threading.Volatile.Read(ref _record); set => System.Threading.Volatile.Write(ref _record, value); }
        /// <summary>
        /// Set under the lock when the slot is dropped from the dictionary, so threads still
        /// holding this slot know to look it up again.
        /// </summary>
        public bool Removed { get; set; }
    }

    public ContentSizeTracker(IOptionsMonitor<GraphCmsOptions> options, ILogger<ContentSizeTracker> logger)
    {
        _options = options;
        _logger = logger;
        _slots = new(ContentReferenceComparer.IgnoreVersion);
    }

    /// <summary>
    /// Push is considered near limit at max request size*0.7 (70%).
    /// </summary>
    public int WarningThreshold => (int)(_options.CurrentValue.RequestMaxSize * 0.7);

    /// <summary>
    /// Classifies one push against the current RequestMaxSize. With a limit of 1,000,000 the
    /// threshold is 700,000: a push of 1,200,000 stores its entry, raises FailedAttempts and logs a
    /// warning. A later 800,000 for the same version replaces the entry and resets FailedAttempts
    /// because the stored size was over the limit. A later 500,000 removes the entry, and the whole
    /// record if it was the last one.
    /// </summary>
    public void RecordSize(ContentReference contentReference, Guid contentGuid, long sizeInBytes, string language)
    {
        var options = _options.CurrentValue;
        var maxSize = options.RequestMaxSize;
        var warningThreshold = (int)(maxSize * 0.7);

        // Only an oversized or near-limit push needs registry bookkeeping. A push below the
        // warning threshold removes any earlier entry for that version.

        if (sizeInBytes >= warningThreshold)
        {
            // Creates the slot when missing, so the first large push of any version starts
            // tracking the content.
            Update(contentReference, createIfMissing: true, record =>
            {
                var versions = record?.Versions ?? [];
                // Finds the entry for this exact reference, so a repeat push of the same version
                // replaces its size instead of adding a second entry.
                var idx = IndexOf(versions, contentReference);
                var existingVersion = idx >= 0 ? versions[idx] : null;

                // whether the previous push of this version exceeded the limit
                var exceedsLimit = existingVersion != null && !(existingVersion.SizeInBytes < maxSize);

                var newVersion = new VersionSizeEntry(contentReference, language, sizeInBytes);

                // Builds a new list rather than editing the stored one, so lock-free readers see
                // either the old record or the new one whole.
                List<VersionSizeEntry> newVersions = [.. versions];
                if (idx >= 0)
                {
                    newVersions[idx] = newVersion;
                }
                else
                {
                    newVersions.Add(newVersion);
                }

                // For a near-limit push that follows another near-limit push, the count and time
                // carry over unchanged.
                var failedAttempts = record?.FailedAttempts ?? 0;
                var lastAttemptedAt = record?.LastAttemptedAt ?? default;
                if (sizeInBytes >= maxSize)
                {
                    // exceeded limit - bump failed attempts counter and update attempted at time
                    failedAttempts++;
                    // This timestamp is the start point GetCooldownExpiry adds the cooldown to.
                    lastAttemptedAt = DateTimeOffset.UtcNow;
                }
                else if (exceedsLimit)
                {
                    // previous attempt failed but now succeeds: reset failure counters
                    failedAttempts = 0;
                }

                return new ContentSizeRecord(
                    contentGuid != Guid.Empty ? contentGuid : record?.ContentGuid ?? Guid.Empty, // prefer caller-precomputed guid, preserve existing
                    failedAttempts,
                    lastAttemptedAt,
                    newVersions
                );
            });
            // Logs after Update has returned, so no logging runs while the slot is locked.
            if (sizeInBytes >= maxSize)
            {
                _logger.ExceedsGraphLimit(contentReference, sizeInBytes, maxSize);
            }
            else
            {
                _logger.ApproachingGraphLimit(contentReference, sizeInBytes, maxSize);
            }
        }
        else
        {
            // a push below the near-limit threshold was successful and needs no tracking
            Update(contentReference, createIfMissing: false, record =>
                record is null ? null : RemoveVersions(record, v => v.ContentReference == contentReference, maxSize));
        }
    }

    /// <summary>
    /// Scans every slot and acts on those whose record carries this GUID. With neither workId nor
    /// language given, the whole record goes. Otherwise only versions matching every given filter
    /// are dropped, with language compared case-insensitively. An empty GUID is ignored because
    /// records without a known GUID store Guid.Empty.
    /// </summary>
    public void Remove(Guid contentGuid, int? workId = null, string language = null)
    {
        if (contentGuid == Guid.Empty)
        {
            return;
        }

        var maxSize = _options.CurrentValue.RequestMaxSize;

        foreach (var (contentReference, slot) in _slots)
        {
            var record = slot.Record;
            // This unlocked read only picks candidates; Update reads the record again under the
            // lock.
            if (record?.ContentGuid != contentGuid)
            {
                continue;
            }

            Update(contentReference, createIfMissing: false, record =>
            {
                if (record is null || (workId is null && language is null))
                {
                    return null;
                }

                return RemoveVersions(
                    record,
                    match: v =>
                        (workId is null || v.ContentReference.WorkID == workId) &&
                        (language is null || string.Equals(v.Language, language, StringComparison.OrdinalIgnoreCase)),
                    maxSize);
            });
        }
    }

    /// <summary>
    /// Drops the whole record for any version of the content, because the dictionary comparer
    /// ignores WorkID.
    /// </summary>
    public void Remove(ContentReference contentReference)
        => Update(contentReference, createIfMissing: false, _ => null);

    /// <summary>
    /// A reference to any version finds the shared record; returns null when nothing is tracked.
    /// </summary>
    public ContentSizeRecord GetRecord(ContentReference contentReference)
        => _slots.TryGetValue(contentReference, out var slot) ? slot.Record : null;

    public DateTimeOffset? GetCooldownExpiry(ContentReference contentReference)
    {
        // use the tracked record only
        var record = GetRecord(contentReference);
        // No cooldown without a failure, even if versions are tracked.
        if (record is null || record.FailedAttempts <= 0)
        {
            return null;
        }

        // only oversized entries trigger cooldown (near-limit entries are advisory only)
        var options = _options.CurrentValue;
        // A record holding only near-limit versions gets no cooldown even with a failure count.
        if (!record.Versions.Any(v => v.SizeInBytes >= options.RequestMaxSize))
        {
            return null;
        }

        // duration increases with consecutive failures, capped at the configured maximum
        var cooldown = GetCooldownDuration(record.FailedAttempts, options.OversizedContentMaxCooldown);
        // Example: last failure at 12:00, third consecutive failure, 60-minute maximum → 15-minute
        // tier → expiry 12:15. The method returns null once that time has passed.
        var expiry = record.LastAttemptedAt + cooldown;
        return expiry > DateTimeOffset.UtcNow ? expiry : null;
    }

    /// <summary>
    /// With a 60-minute maximum, failures 1 to 5 give 1, 5, 15, 30 and 60 minutes, and any higher
    /// count stays at 60.
    /// </summary>
    internal static TimeSpan GetCooldownDuration(int failedAttempts, TimeSpan maxCooldown)
    {
        // failedAttempts here already incremented, so 1st failure → idx 0, subsequent failures → idx 1 and beyond.
        var fractionIdx = Math.Min(failedAttempts - 1, TierFractions.Length - 1);
        // Clamps a count of zero or less to the first tier instead of indexing at -1.
        fractionIdx = Math.Max(fractionIdx, 0);
        return TimeSpan.FromTicks((long)(maxCooldown.Ticks * TierFractions[fractionIdx]));
    }

    /// <summary>
    /// Returns the same instance when nothing matches, which Update treats as a no-op. Otherwise it
    /// returns a copy without the matching versions, resetting FailedAttempts if any removed
    /// version was oversized. An empty result makes Update delete the slot.
    /// </summary>
    private static ContentSizeRecord RemoveVersions(ContentSizeRecord record, Func<VersionSizeEntry, bool> match, int maxSize)
    {
        var removed = record.Versions.Where(match).ToList();
        if (removed.Count == 0)
        {
            return record;
        }

        // removing a failed (oversized) version resets the failure state for this content
        var removedOversized = removed.Exists(v => v.SizeInBytes >= maxSize);
        return record with
        {
            FailedAttempts = removedOversized ? 0 : record.FailedAttempts,
            Versions = [.. record.Versions.Where(v => !match(v))]
        };
    }

    private static int IndexOf(IReadOnlyList<VersionSizeEntry> versions, ContentReference contentReference)
    {
        for (var i = 0; i < versions.Count; i++)
        {
            if (versions[i].ContentReference == contentReference)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Applies change to the current record under the slot lock. A result of null or a record
    /// without versions deletes the slot, and the unchanged instance does nothing. Without
    /// createIfMissing, a missing slot means there is nothing to update.
    /// </summary>
    private void Update(ContentReference contentReference, bool createIfMissing, Func<ContentSizeRecord, ContentSizeRecord> change)
    {
        while (true)
        {
            Slot slot;
            if (createIfMissing)
            {
                // key on the base content on first insert, rely on comparer to match content versions
                var key = new ContentReference(contentReference.ID, 0, contentReference.ProviderName);
                // The stored key always has WorkID 0, even when the first push was of a draft
                // version.
                slot = _slots.GetOrAdd(key, _ => new Slot());
            }
            else if (!_slots.TryGetValue(contentReference, out slot))
            {
                return;
            }

            lock (slot)
            {
                // A slot deleted after it was fetched must not take the change, or the record
                // would be lost with the detached slot; the loop fetches or creates the current
                // slot.
                if (slot.Removed)
                {
                    // another thread removed this slot between our ref capture and lock acquisition; retry lookup
                    continue;
                }

                var existing = slot.Record;
                var updated = change(existing);

                // idempotency: no change and record exists → no-op
                if (ReferenceEquals(updated, existing) && updated is not null)
                {
                    return;
                }

                if (updated is null || updated.Versions.Count == 0)
                {
                    // Marked before removal, so threads already waiting on this lock retry instead
                    // of writing into a slot no longer in the dictionary.
                    slot.Removed = true;
                    slot.Record = null;
                    // Compare-exact: only remove for the exact entry we captured, so a concurrent
                    // GetOrAdd-recreated slot at the same key isn't taken out by this thread.
                    _slots.TryRemove(new KeyValuePair<ContentReference, Slot>(contentReference, slot));
                    return;
                }

                slot.Record = updated;
                return;
            }
        }
    }
}
