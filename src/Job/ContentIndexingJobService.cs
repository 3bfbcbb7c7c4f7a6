/*
 * Runs a full synchronization: it notes the newest activity id before the start time, publishes a
 * synchronization context, indexes all content types, streams content from each indexing root into
 * the indexer, then waits for the indexing journal. A timer reports the current step status at a
 * set interval, alongside explicit reports at each step change. The activity id is saved only when
 * the journal result is Ok, so later partial updates start after that point. Cancellation and
 * other errors each finish the content step with a response and run journal error handling.
 */
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Activities;
using EPiServer.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Content;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.Graph.Cms.Logging;

namespace Dalnonix.Graph.Cms.Job;

/// <summary>
/// Holds only injected services and options; per-run state lives in the context that each
/// ExecuteAsync call creates and stores in the accessor.
/// </summary>
internal class ContentIndexingJobService
{
    private readonly IContentIndexer _contentIndexer;
    private readonly IContentTypeIndexer _contentTypeIndexer;
    private readonly ParallelReferenceProducer _referenceProducer;
    private readonly IActivityQueryService _activityQueryService;
    private readonly DeltaSynchronizationJobStore _deltaStore;
    private readonly IndexingJournalService _indexingJournalService;
    private readonly IGraphSynchronizationContextAccessor _contextAccessor;
    private readonly ILanguageBranchRepository _languageBranchRepository;
    private readonly LanguageBranchProvider _languageBranchProvider;
    private readonly IEnumerable<IContentIndexingRoot> _indexingRoots;
    private readonly PrincipalAccessor _principalAccessor;
    private readonly GraphCmsOptions _options;
    private readonly ILogger<ContentIndexingJobService> _logger;

    public ContentIndexingJobService(
        IContentIndexer contentIndexer,
        IContentTypeIndexer contentTypeIndexer,
        ParallelReferenceProducer referenceProducer,
        IActivityQueryService activityQueryService,
        DeltaSynchronizationJobStore deltaStore,
        IndexingJournalService indexingJournalService,
        IGraphSynchronizationContextAccessor contextAccessor,
        ILanguageBranchRepository languageBranchRepository,
        LanguageBranchProvider languageBranchProvider,
        IEnumerable<IContentIndexingRoot> indexingRoots,
        PrincipalAccessor principalAccessor,
        IOptions<GraphCmsOptions> options,
        ILogger<ContentIndexingJobService> logger)
    {
        _contentIndexer = contentIndexer;
        _contentTypeIndexer = contentTypeIndexer;
        _referenceProducer = referenceProducer;
        _activityQueryService = activityQueryService;
        _deltaStore = deltaStore;
        _indexingJournalService = indexingJournalService;
        _contextAccessor = contextAccessor;
        _languageBranchRepository = languageBranchRepository;
        _languageBranchProvider = languageBranchProvider;
        _indexingRoots = indexingRoots;
        _principalAccessor = principalAccessor;
        // Options are read once here, so later changes are not seen by this instance.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns the context summary on success or cancellation, and rethrows any other exception
    /// after the context is marked failed; onStatusChanged is also called from the timer's
    /// thread-pool thread.
    /// </summary>
    public async Task<string?> ExecuteAsync(
        string indexingJobId,
        Action<string?> onStatusChanged,
        CancellationToken cancellationToken)
    {
        _logger.StartSync(_options.BatchMaxConcurrency, _options.ContentListingMaxConcurrency,
            _options.ConcurrencyPerProcessor);

        // The using declaration keeps the scope open for the whole method, catch blocks included.
        using var _ = ServiceScopeCreator.CreateScope(_principalAccessor);

        var context = new FullIndexingGraphSynchronizationContext(
            indexingJobId: indexingJobId,
            mediaTextMaxSize: _options.ExtractTextFromMediaDataMaxSize,
            cancellationToken: cancellationToken);

        // Set before any indexing starts, so code that reads the accessor during the run gets this
        // context.
        _contextAccessor.Context = context;

        var reportInterval = _options.SyncJobSettings.JobStatusReportInterval;
        // The timer gets the context as its state and first fires after one interval, then every
        // interval; await using stops and disposes it when the method exits, even on an exception.
        await using var timer = new Timer(state =>
        {
            if (state is not GraphIndexingJobSynchronizationContext ctx)
            {
                return;
            }

            onStatusChanged(ctx.GetCurrentStepStatus());
        }, _contextAccessor.Context, reportInterval, reportInterval);

        try
        {
            // Takes only the newest activity created before the start time; if ids up to 105 exist
            // at start and 106 is logged during the run, 105 is kept, leaving 106 for a later
            // partial update.
            var activities = await _activityQueryService.ListActivitiesAsync(new ActivityQuery()
            {
                MaxResults = 1,
                CreatedBefore = context.StartTime,
                Order = ActivityOrder.ActivityIdDesc
            });

            // Null when no earlier activity exists, and then nothing is saved at the end.
            var lastProcessedActivityId = activities.FirstOrDefault()?.ID;

            // Language ids are compared case-insensitively, so "en" and "EN" count as one entry.
            context.PopulateEnabledLanguages(_languageBranchRepository.ListEnabled().Select(lb => lb.LanguageID)
                .ToHashSet(StringComparer.OrdinalIgnoreCase));
            context.PopulateLanguageBranches(
                _languageBranchProvider.GetLanguageBranches().ToHashSet(StringComparer.OrdinalIgnoreCase));

            context.StartStep<ContentTypeSynchronizationStep>();

            // Each step change is reported at once rather than waiting for the next timer tick.
            onStatusChanged(context.GetCurrentStepStatus());

            await _contentTypeIndexer.IndexFullAsync(cancellationToken);

            context.StartStep<ContentSynchronizationStep>();
            onStatusChanged(context.GetCurrentStepStatus());

            // Roots run one after another; an exception from one root leaves the loop and skips
            // the rest.
            foreach (var indexingRoot in _indexingRoots)
            {
                using var rootScope = _logger.BeginIndexingRootScope(indexingRoot.Name);
                var referencesProducer = _referenceProducer.Produce(indexingRoot.ContentRoot, cancellationToken);

                await _contentIndexer.IndexStreamedAsync(referencesProducer, useQueue: true, context,
                    cancellationToken);
            }

            // Errors recorded in the content step fail it, and so the run once the journals are
            // read; a null step counts as having no errors.
            var status = context.ContentSynchronizationStep?.HasErrors == true
                ? GraphSynchronizationStepStatus.Failed
                : GraphSynchronizationStepStatus.Completed;

            context.FinishContentStep(status);

            _logger.SyncFinished();

            // The journals are collected even after failed batches, so the summary lists them.
            context.StartStep<CollectingContentJournalsStep>(throwIfPreviousStepFailed: false);
            onStatusChanged(context.GetCurrentStepStatus());

            // The id is stored only when the journal returns Ok and an id was found; otherwise
            // whatever the store already holds is left unchanged.
            var journalResponse = await _indexingJournalService.WaitForProcessingAsync(context, cancellationToken);
            if (journalResponse.Result == Result.Ok && lastProcessedActivityId.HasValue)
            {
                _deltaStore.SaveLastProcessedActivityId(lastProcessedActivityId.Value, context.StartTime);
            }

            // A step marked Failed fails the whole context even though no exception was thrown.
            if (context.Steps.Any(s => s != null && s.Status == GraphSynchronizationStepStatus.Failed))
            {
                context.Fail();
            }

            return context.GetSummary();
        }
        catch (OperationCanceledException operationCanceledException) when
            (operationCanceledException.CancellationToken.Equals(cancellationToken))
        {
            // Only cancellation from this job's own token lands here; an
            // OperationCanceledException for any other token goes to the general handler below and
            // is rethrown.
            _logger.SyncCanceled();

            var response = new Response
            {
                Result = Result.Warning,
                WarningMessage = "Content synchronization was canceled."
            };

            context.FinishContentStep(GraphSynchronizationStepStatus.Canceled, response);
            context.Cancel();

            await _indexingJournalService.HandleErrorsAsync(context);

            // A null summary falls back to a fixed message.
            return context.GetSummary() ?? "Content synchronization was canceled!";
        }
        catch (Exception exception)
        {
            _logger.SyncException(exception);

            await _indexingJournalService.HandleErrorsAsync(context);

            var response = new Response
            {
                Result = Result.Error,
                Error = new ResponseError
                {
                    Message =
                        $"An error occured during content synchronization. Exception: {exception.Message}",
                }
            };

            context.FinishContentStep(GraphSynchronizationStepStatus.Failed, response);
            context.Fail(exception);

            // Rethrows after the context is updated, so the caller still receives the original
            // exception with its stack trace.
            throw;
        }
    }
}

internal static partial class ContentIndexingJobServiceExtensions
{
    /// <summary>
    /// Source-generated log methods; the generator supplies the bodies and formats the named
    /// placeholders from the parameters.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Starting content indexing with batch concurrency {batchMaxConcurrency}, content listing concurrency {contentListingMaxConcurrency}, and per-processor concurrency {concurrencyPerProcessor}.")]
    public static partial void StartSync(
        this ILogger<ContentIndexingJobService> logger,
        int batchMaxConcurrency,
        int contentListingMaxConcurrency,
        double concurrencyPerProcessor);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Finished content indexing.")]
    public static partial void SyncFinished(this ILogger<ContentIndexingJobService> logger);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Content indexing was canceled.")]
    public static partial void SyncCanceled(this ILogger<ContentIndexingJobService> logger);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "An error occured during content indexing.")]
    public static partial void SyncException(this ILogger<ContentIndexingJobService> logger, Exception exception);
}
