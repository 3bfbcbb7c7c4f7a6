/*
 * Opens logging scopes that tag everything logged inside them with the kind of indexing running
 * and, for jobs, the job id, so client-side log entries can be grouped. Each public method passes
 * a fixed type name to CreateScope, except the indexing-root scope, which sets its own key.
 * Callers own the returned handle and must dispose it to close the scope. The result is nullable
 * because a logger may return no scope.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.Logging;

/// <summary>
/// Scope management for client side logging.
/// </summary>
internal static class LoggingScopes
{
    internal static IDisposable? BeginFullIndexingScope(this ILogger logger, string indexingJobId)
    {
        return logger.CreateScope(Indexing.FullIndexing, indexingJobId);
    }

    internal static IDisposable? BeginDeltaIndexingScope(this ILogger logger, string indexingJobId)
    {
        return logger.CreateScope(Indexing.DeltaIndexing, indexingJobId);
    }

    internal static IDisposable? BeginSmoothRebuildIndexingScope(this ILogger logger, string indexingJobId)
    {
        return logger.CreateScope(Indexing.SmoothRebuildIndexing, indexingJobId);
    }

    internal static IDisposable? BeginEventIndexingScope(this ILogger logger)
    {
        // Event and store scopes carry only the indexing type, with no job key.
        return logger.CreateScope(Indexing.EventIndexing);
    }

    /// <summary>
    /// Scopes work done inside the content indexing store.
    /// </summary>
    internal static IDisposable? BeginContentIndexingStoreScope(this ILogger logger)
    {
        return logger.CreateScope(Indexing.ContentIndexingStore);
    }

    internal static IDisposable? BeginIndexingRootScope(this ILogger logger, string indexingRoot)
    {
        // Uses IndexingRoot as its key rather than IndexingScope, so its value is carried under a
        // key separate from the indexing type of an enclosing scope.
        return logger.BeginScope(new Dictionary<string, object?>
        {
            { Indexing.IndexingRoot, indexingRoot },
        });
    }

    private static IDisposable? CreateScope(this ILogger logger, string indexingType, string? indexingJobId = null)
    {
        // Example: BeginDeltaIndexingScope(logger, "abc") yields { IndexingScope: DeltaIndexing,
        // IndexingJob: abc }. A null job id leaves out the IndexingJob key rather than writing a
        // null value.
        var value = new Dictionary<string, object?> { [Indexing.Key] = indexingType };
        if (indexingJobId is not null)
        {
            value[Job.Key] = indexingJobId;
        }

        return logger.BeginScope(value);
    }

    /// <summary>
    /// These key names and values are the strings that appear in scope data, so renaming a constant
    /// changes what log consumers see.
    /// </summary>
    private static class Indexing
    {
        /// <summary>
        /// Scope key (single valid) to track indexing type.
        /// </summary>
        internal const string Key = "IndexingScope";

        /// <summary>
        /// Event indexing.
        /// </summary>
        internal const string EventIndexing = nameof(EventIndexing);

        /// <summary>
        /// Delta indexing.
        /// </summary>
        internal const string DeltaIndexing = nameof(DeltaIndexing);

        /// <summary>
        /// Full indexing.
        /// </summary>
        internal const string FullIndexing = nameof(FullIndexing);

        /// <summary>
        /// Smooth rebuild indexing.
        /// </summary>
        internal const string SmoothRebuildIndexing = nameof(SmoothRebuildIndexing);

        /// <summary>
        /// Work performed against the indexing store.
        /// </summary>
        internal const string ContentIndexingStore = nameof(ContentIndexingStore);

        /// <summary>
        /// Scope of an indexing root.
        /// </summary>
        internal const string IndexingRoot = nameof(IndexingRoot);
    }

    private static class Job
    {
        /// <summary>
        /// Scope key (single valid) to track indexing job.
        /// </summary>
        internal const string Key = "IndexingJob";
    }
}
