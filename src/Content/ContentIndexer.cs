/*
 * Sends content references to an external index through a sync client and removes deleted content
 * from it. Indexing splits references into chunks of BatchMaxCount and runs up to
 * BatchMaxConcurrency chunks at once. Each chunk drops references in oversized cooldown, loads the
 * content and converts it once per requested language. It then either streams the operations to
 * the client or sends them one by one, raising an indexed event for each success. Every response
 * is also recorded on the optional job context, including the ones built here for disabled
 * indexing, cooldown skips, timeouts and errors. Deletions build operations by id or by path and
 * stream them; both indexing and deletion tag operations "new" while a smooth rebuild is active.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using EPiServer;
using EPiServer.Cms.Shell.Internal;
using EPiServer.Core;
using EPiServer.ServiceLocation;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Services.SizeEstimator;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Extensions;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Cms.Media;
using Dalnonix.Graph.Cms.SmoothRebuild;

namespace Dalnonix.Graph.Cms.Content;

/// <summary>
/// Holds no state of its own. Options are read through CurrentValue at each use, so a setting
/// change can take effect between chunks of one call.
/// </summary>
internal sealed class ContentIndexer(
    ISyncClient client,
    IContentIndexingLoader contentIndexingLoader,
    IContentSizeTracker contentSizeTracker,
    IBackgroundContextFactory backgroundContextFactory,
    ContentIndexEvents contentIndexEvents,
    ContentConverter contentConverter,
    SmoothRebuildService smoothRebuild,
    MediaInfoStore mediaInfoStore,
    IOptionsMonitor<GraphCmsOptions> options,
    ILogger<ContentIndexer> logger) : IContentIndexer
{
    /// <summary>
    /// Passes a null job context, so nothing is recorded on a job. It returns the first error
    /// response if there is one, otherwise the first response, otherwise a new empty Response when
    /// no operation produced one (for example when conversion failed).
    /// </summary>
    public async Task<Response> IndexAsync(IndexableContentReference contentReference, bool useQueue = true, CancellationToken cancellationToken = default)
    {
        IEnumerable<Response> responses = await IndexAsync([contentReference], useQueue, null, cancellationToken);

        // Errors take priority so a caller sees a failure even if another response for the same
        // reference succeeded; ConcurrentBag order is not insertion order, so "first" is not
        // positional.
        return responses.FirstOrDefault(x => x.Result == Result.Error) ??
               responses.FirstOrDefault() ??
               new Response();
    }

    public async Task<IEnumerable<Response>> IndexAsync(
        IEnumerable<IndexableContentReference> contentReferences,
        bool useQueue = true,
        GraphIndexingJobSynchronizationContext context = null,
        CancellationToken cancellationToken = default)
    {
        // When indexing is disabled, nothing is loaded or sent; the caller gets a single 410
        // response, which is also recorded as a batch on the context.
        if (!options.CurrentValue.IndexingEnabled)
        {
            return [AddContentBatch(context, IndexingDisabledResponse())];
        }

        // The state is captured once so every chunk of this call uses the same version tag, even
        // if the rebuild state changes while chunks run.
        SmoothRebuildState smoothRebuildState = smoothRebuild.GetCurrentState();
        // A concurrent collection is needed because chunks add responses from parallel workers.
        var responses = new ConcurrentBag<Response>();

        ParallelOptions parallelOptions = CreateParallelOptions(cancellationToken);

        // Example: 250 references with BatchMaxCount 100 give chunks of 100, 100 and 50, and at
        // most BatchMaxConcurrency of them run at once. Chunk throws if BatchMaxCount is below 1.
        await Parallel.ForEachAsync(
            contentReferences.Chunk(options.CurrentValue.BatchMaxCount),
            parallelOptions,
            (batch, ct) => ProcessBatchAsync(batch, smoothRebuildState, useQueue, responses, context, ct));

        return responses;
    }

    /// <summary>
    /// Works like the enumerable overload, but chunks are pulled from the async source as workers
    /// become free, so the full set of references never has to be held in memory.
    /// </summary>
    public async Task<IEnumerable<Response>> IndexStreamedAsync(
        IAsyncEnumerable<IndexableContentReference> contentReferences,
        bool useQueue = true,
        GraphIndexingJobSynchronizationContext context = null,
        CancellationToken cancellationToken = default)
    {
        if (!options.CurrentValue.IndexingEnabled)
        {
            return [AddContentBatch(context, IndexingDisabledResponse())];
        }

        SmoothRebuildState smoothRebuildState = smoothRebuild.GetCurrentState();
        var responses = new ConcurrentBag<Response>();

        ParallelOptions parallelOptions = CreateParallelOptions(cancellationToken);

        await Parallel.ForEachAsync(
            contentReferences.Chunk(options.CurrentValue.BatchMaxCount),
            parallelOptions,
            (batch, ct) => ProcessBatchAsync(batch, smoothRebuildState, useQueue, responses, context, ct));

        return responses;
    }

    /// <summary>
    /// A BatchMaxConcurrency of -1 means no limit; cancelling the token stops new chunks from
    /// starting.
    /// </summary>
    private ParallelOptions CreateParallelOptions(CancellationToken cancellationToken) => new()
    {
        MaxDegreeOfParallelism = options.CurrentValue.BatchMaxConcurrency,
        CancellationToken = cancellationToken
    };

    /// <summary>
    /// Processes one chunk inside a background context that is disposed only after all its
    /// operations have been enumerated and sent, because the lazy enumeration completes inside this
    /// method.
    /// </summary>
    private async ValueTask ProcessBatchAsync(
        IndexableContentReference[] batch,
        SmoothRebuildState smoothRebuildState,
        bool useQueue,
        ConcurrentBag<Response> responses,
        GraphIndexingJobSynchronizationContext jobContext,
        CancellationToken cancellationToken)
    {
        using IBackgroundContext contentBackgroundContext = backgroundContextFactory.Create();

        ContentIndexerLoggerExtensions.StartIndexing(logger, batch);

        // Cooldown filtering applies only in queued mode; direct sends always attempt every
        // reference.
        if (useQueue)
        {
            batch = SkipContentInCooldown(batch, responses, jobContext);

            if (batch.Length == 0)
            {
                return;
            }
        }

        // Operations are lazy: content is loaded and converted only as the client or the loop
        // below consumes them.
        IAsyncEnumerable<StreamIndexOperation<IndexedContent>> operations = GetStreamIndexOperations(batch, smoothRebuildState, jobContext, cancellationToken);

        if (useQueue)
        {
            // In queued mode the client consumes the whole operation stream and yields responses
            // as it goes; no indexed events are raised on this path.
            await foreach (ValueResponse<StreamResponse> response in client.StreamAsync(operations, cancellationToken))
            {
                responses.Add(AddContentBatch(jobContext, response));
            }
        }
        else
        {
            await foreach (StreamIndexOperation<IndexedContent> operation in operations)
            {
                // In direct mode the operations of a chunk are sent one at a time, each waiting
                // for its response before the next is converted.
                ValueResponse<Response> response = await client.SendAsync(operation, cancellationToken);

                responses.Add(AddContentBatch(jobContext, response));

                // The event fires only for a successful send of a document with a saved timestamp.
                // A size payload is attached only when the tracker has a record for this exact
                // version.
                if (response.Result == Result.Ok && operation.Document != null && operation.LastModified is not null)
                {
                    VersionSizeEntry size = contentSizeTracker.GetRecord(operation.Document.ContentReference)
                        ?.Versions.FirstOrDefault(v => v.ContentReference == operation.Document.ContentReference);

                    await contentIndexEvents.OnContentIndexed(
                        operation.Document.ContentReference,
                        operation.LanguageRouting,
                        size != null ? new { sizeInBytes = size.SizeInBytes } : null);
                }
            }
        }
    }

    /// <summary>
    /// Items are materialized once so the count, the logs and the operations all use the same set.
    /// </summary>
    public async Task<IEnumerable<Response>> DeleteAsync(IEnumerable<DeletedContentVersion> items, GraphIndexingJobSynchronizationContext context = null, CancellationToken cancellationToken = default)
    {
        var itemList = items.ToList();

        if (!options.CurrentValue.IndexingEnabled)
        {
            return [AddDeletionBatch(context, IndexingDisabledResponse(), itemList.Count)];
        }

        ContentIndexerLoggerExtensions.StartDeleting(logger, itemList);

        SmoothRebuildState smoothRebuildState = smoothRebuild.GetCurrentState();

        // The id is built with the same GetId used when indexing, so it matches the stored
        // document; an empty locale sends no language routing.
        var operations = itemList.Select(x => new StreamDeleteOperation
        {
            Id = IndexedContent.GetId(x.Id, x.Version, x.Locale, x.Status, x.Variation),
            LanguageRouting = string.IsNullOrEmpty(x.Locale) ? null : x.Locale,
            HardDeleted = x.HardDeleted,
            Version = smoothRebuildState.IsActive ? "new" : null
        }).ToAsyncEnumerable();

        return await StreamDeleteOperationsAsync(
            operations,
            itemList.Count,
            journalId => ContentIndexerLoggerExtensions.Deleted(logger, itemList, journalId),
            ex => ContentIndexerLoggerExtensions.FailedDeleting(logger, ex, itemList),
            context,
            cancellationToken);
    }

    public async Task<IEnumerable<Response>> DeleteAsync(IEnumerable<DeletedContent> items, GraphIndexingJobSynchronizationContext context = null, CancellationToken cancellationToken = default)
    {
        var itemList = items.ToList();

        if (!options.CurrentValue.IndexingEnabled)
        {
            return [AddDeletionBatch(context, IndexingDisabledResponse(), itemList.Count)];
        }

        ContentIndexerLoggerExtensions.StartDeletingByPath(logger, itemList);

        SmoothRebuildState smoothRebuildState = smoothRebuild.GetCurrentState();

        // Each item is used as the path set of its own delete-by-path operation.
        var operations = itemList.Select(x => new StreamDeleteByPathOperation
        {
            Paths = x,
            HardDeleted = x.HardDeleted,
            Version = smoothRebuildState.IsActive ? "new" : null
        }).ToAsyncEnumerable();

        return await StreamDeleteOperationsAsync(
            operations,
            itemList.Count,
            journalId => ContentIndexerLoggerExtensions.DeletedByPath(logger, itemList, journalId),
            ex => ContentIndexerLoggerExtensions.FailedDeletingByPath(logger, ex, itemList),
            context,
            cancellationToken);
    }

    /// <summary>
    /// Streams delete operations and records each response as a deletion batch sized by the items
    /// it sent. A failure adds one closing batch that covers only the items not yet sent. Example:
    /// 10 items with 4 sent before a timeout give a closing batch of 6; Math.Max keeps the size at
    /// zero or above if the sent counts exceed the total.
    /// </summary>
    private async Task<IEnumerable<Response>> StreamDeleteOperationsAsync(
        IAsyncEnumerable<StreamOperation> operations,
        int itemCount,
        Action<string> onDeleted,
        Action<Exception> onFailed,
        GraphIndexingJobSynchronizationContext context,
        CancellationToken cancellationToken)
    {
        var responses = new List<Response>();

        try
        {
            await foreach (ValueResponse<StreamResponse> response in client.StreamAsync(operations, cancellationToken))
            {
                if (response.Error == null)
                {
                    // JournalId is null when the response carries no value.
                    onDeleted(response.Value?.JournalId);
                }

                responses.Add(AddDeletionBatch(context, response, response.SentItemsCount));
            }
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is not cancelled is treated as a
            // timeout and reported as 408. It must come before the next clause, since
            // TaskCanceledException is also an OperationCanceledException.
            responses.Add(AddDeletionBatch(context, TimeoutResponse(), Math.Max(0, itemCount - responses.Sum(x => x.SentItemsCount))));
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation requested by the caller is rethrown, tied to the caller's token,
            // instead of being turned into a response.
            throw new OperationCanceledException(ex.Message, ex, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any other failure is logged and reported as a 500 batch instead of being thrown;
            // responses received earlier are kept.
            onFailed(ex);

            responses.Add(AddDeletionBatch(context, ErrorResponse(ex), Math.Max(0, itemCount - responses.Sum(x => x.SentItemsCount))));
        }

        return responses;
    }

    /// <summary>
    /// A null context is allowed; the response is returned so calls can be wrapped inline when
    /// adding to a collection.
    /// </summary>
    private static Response AddContentBatch(GraphIndexingJobSynchronizationContext context, Response response)
    {
        context?.AddContentBatch(new ContentSynchronizationBatch(response.SentItemsCount) { Response = response });
        return response;
    }

    /// <summary>
    /// The size is passed in because failure batches count the unsent items rather than the
    /// response's own sent count.
    /// </summary>
    private static Response AddDeletionBatch(GraphIndexingJobSynchronizationContext context, Response response, int size)
    {
        context?.AddContentDeletionBatch(new ContentSynchronizationBatch(size) { Response = response });
        return response;
    }

    /// <summary>
    /// Cooldown is ignored when the feature is off or during full indexing. The set yields one 413
    /// response per content reference and removes every entry for it. Example: A(en), A(sv) and B
    /// with A in cooldown give one 413 response and a batch of [B].
    /// </summary>
    private IndexableContentReference[] SkipContentInCooldown(IndexableContentReference[] batch, ConcurrentBag<Response> responses, GraphIndexingJobSynchronizationContext context)
    {
        if (!options.CurrentValue.OversizedContentCooldownEnabled || context is FullIndexingGraphSynchronizationContext)
        {
            return batch;
        }

        var skipped = new HashSet<ContentReference>();

        foreach (var reference in batch)
        {
            DateTimeOffset? expiresAt = contentSizeTracker.GetCooldownExpiry(reference.ContentReference);

            if (expiresAt is not null && skipped.Add(reference.ContentReference))
            {
                ContentIndexerLoggerExtensions.OversizedContentSkipped(logger, reference.ContentReference, expiresAt);

                var response = new ValueResponse<StreamResponse>
                {
                    Result = Result.Error,
                    SentItemsCount = 1,
                    Error = new ResponseError
                    {
                        Message = $"Skipped indexing content {reference.ContentReference}: the content is oversized and in cooldown until {expiresAt:O}.",
                        Status = StatusCodes.Status413PayloadTooLarge
                    }
                };

                responses.Add(AddContentBatch(context, response));
            }
        }

        // When nothing is skipped, the original array is returned without copying.
        return skipped.Count == 0 ? batch : [.. batch.Where(r => !skipped.Contains(r.ContentReference))];
    }

    /// <summary>
    /// A failed extraction does not fail the item: it is logged, a warning is added to the job, and
    /// null is returned so the document is indexed without extracted text.
    /// </summary>
    private async Task<string> GetExtractedTextAsync(IContentMedia media, GraphIndexingJobSynchronizationContext jobContext, CancellationToken ct)
    {
        try
        {
            ContentIndexerLoggerExtensions.StartExtractingMediaData(logger, media.ContentLink);

            return await mediaInfoStore.GetTextAsync(media, jobContext, ct);
        }
        catch (Exception ex)
        {
            ContentIndexerLoggerExtensions.FailedExtractingMediaData(logger, ex, media.ContentLink);

            jobContext?.AddContentWarning(media.GetPublicReference(), GraphSynchronizationErrorType.Warning, "An error occurred while extracting text from media data.");

            return null;
        }
    }

    /// <summary>
    /// Grouping by content reference loads each content item once and converts it once per
    /// requested entry, for example once per fallback language. Conversion failures and null
    /// conversions are skipped without adding any response.
    /// </summary>
    private async IAsyncEnumerable<StreamIndexOperation<IndexedContent>> GetStreamIndexOperations(
        IEnumerable<IndexableContentReference> contentReferences,
        SmoothRebuildState smoothRebuildState,
        GraphIndexingJobSynchronizationContext jobContext,
        [EnumeratorCancellation] CancellationToken ct)
    {
        Dictionary<ContentReference, List<IndexableContentReference>> grouped = contentReferences
            .GroupBy(cr => cr.ContentReference)
            .ToDictionary(g => g.Key, g => g.ToList());

        IEnumerable<IContent> contents = await contentIndexingLoader.LoadItemsAsync(grouped.Keys, ct);

        foreach (IContent content in contents)
        {
            // Loaded items whose link is not a key of the group map are skipped.
            if (!grouped.TryGetValue(content.ContentLink, out List<IndexableContentReference> refs))
            {
                continue;
            }

            string extractedText = null;

            if (options.CurrentValue.ExtractTextFromMediaData && content is IContentMedia media)
            {
                extractedText = await GetExtractedTextAsync(media, jobContext, ct);
            }

            IVersionable versionable = content as IVersionable;

            // Content that is not versionable gets a fixed status, chosen by the
            // UsePublishStatusAsFallbackInId option.
            VersionStatus status = versionable?.Status ?? (options.CurrentValue.UsePublishStatusAsFallbackInId ? VersionStatus.Published : VersionStatus.CheckedOut);

            foreach (IndexableContentReference cr in refs)
            {
                // Cancellation ends the stream quietly, so operations already yielded are still
                // processed by the consumer.
                if (ct.IsCancellationRequested)
                {
                    yield break;
                }

                IndexedContent dataContent;

                try
                {
                    dataContent = await contentConverter.ConvertAsync(content, cr.FallbackForLanguage, extractedText, ct);
                }
                catch (Exception ex)
                {
                    ContentIndexerLoggerExtensions.FailedConvertingContentItem(logger, ex, cr);
                    continue;
                }

                if (dataContent == null)
                {
                    continue;
                }

                // Content that is not localizable is indexed under the invariant culture's name.
                string language = content is ILocalizable localizable
                    ? localizable.Language.Name
                    : System.Globalization.CultureInfo.InvariantCulture.ToString();

                // A fallback language overrides the content's own language, so the document's id
                // and routing use the requested language.
                if (cr.FallbackForLanguage != null)
                {
                    language = cr.FallbackForLanguage;
                }

                // The id combines the content GUID, the link's WorkID, the language, the external
                // status and the variation, matching the id format used for deletion.
                yield return new StreamIndexOperation<IndexedContent>
                {
                    Id = IndexedContent.GetId(content.ContentGuid, content.ContentLink.WorkID, language, status.ToExternal(), versionable?.Variation),
                    Document = dataContent,
                    LanguageRouting = language,
                    LastModified = (content as IChangeTrackable)?.Saved,
                    Version = smoothRebuildState.IsActive ? "new" : null
                };
            }
        }
    }

    /// <summary>
    /// Status 410 marks every item of a call made while indexing is disabled.
    /// </summary>
    private static Response IndexingDisabledResponse() => new()
    {
        Result = Result.Error,
        Error = new() { Message = "Indexing is disabled.", Status = StatusCodes.Status410Gone }
    };

    /// <summary>
    /// Status 408 is used only for timeouts detected while streaming deletions.
    /// </summary>
    private static Response TimeoutResponse() => new()
    {
        Result = Result.Error,
        Error = new() { Message = "Request timeout.", Status = StatusCodes.Status408RequestTimeout }
    };

    /// <summary>
    /// Status 500 carries the exception message of a failure during deletion streaming.
    /// </summary>
    private static Response ErrorResponse(Exception ex) => new()
    {
        Result = Result.Error,
        Error = new() { Message = ex.Message, Status = StatusCodes.Status500InternalServerError }
    };
}
