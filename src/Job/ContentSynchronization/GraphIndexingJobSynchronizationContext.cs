/*
 * Tracks one indexing job run as an ordered list of steps, each moving from NotStarted to Running
 * and then to Completed, Canceled or Failed. The job driver calls StartStep for each step in list
 * order. It passes batches, warnings and journal results to the matching step through the Add and
 * Finish methods, and calls Cancel or Fail when the run stops early. The batch responses of the
 * content and deletion steps give the journal ids that were sent, and FinishJournalStep uses them
 * to order failed journals. GetSummary turns the step states into an HTML report with one overall
 * result.
 */
using EPiServer.DataAbstraction;
using EPiServer.Shell;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization;

internal abstract class GraphIndexingJobSynchronizationContext : GraphSynchronizationContext
{
    /// <summary>
    /// The resource path is resolved once, on the first summary that shows a link, and the job id
    /// is appended right after "?jobId=".
    /// </summary>
    internal static readonly Lazy<string> PathToJournal = new(() =>
        Paths.ToResource(typeof(GraphIndexingJobSynchronizationContext), "Journal") + "/?jobId=");

    private readonly string _name;

    private readonly Lazy<ContentTypeSynchronizationStep> _contentTypeSynchronizationStep;
    private readonly Lazy<ContentSynchronizationStep> _contentSynchronizationStep;
    private readonly Lazy<ContentDeletionStep> _contentDeletionStep;
    private readonly Lazy<CollectingContentJournalsStep> _collectingContentJournalsStep;
    private readonly Stopwatch _stopwatch = new();

    /// <summary>
    /// Steps must be added before any step property is first read, because each lookup below caches
    /// its first result, even a null one.
    /// </summary>
    internal List<GraphSynchronizationStep> Steps { get; } = [];

    protected GraphIndexingJobSynchronizationContext(string indexingJobId, string name,
        CancellationToken cancellationToken) :
        this(indexingJobId, name, DateTime.UtcNow, cancellationToken)
    {
    }

    /// <summary>
    /// The start time is passed in here, while the protected constructor takes the current UTC
    /// time.
    /// </summary>
    internal GraphIndexingJobSynchronizationContext(string indexingJobId, string name, DateTime startTime,
        CancellationToken cancellationToken)
    {
        _name = name;
        IndexingJobId = indexingJobId;
        StartTime = startTime;
        CancellationToken = cancellationToken;
        // Each lookup finds the first step of its type in Steps. The result is cached on first
        // access, so a step added later is never found.
        _contentTypeSynchronizationStep =
            new Lazy<ContentTypeSynchronizationStep>(() =>
                Steps.FirstOrDefault(x => x is ContentTypeSynchronizationStep) as ContentTypeSynchronizationStep);
        _contentSynchronizationStep =
            new Lazy<ContentSynchronizationStep>(() =>
                Steps.FirstOrDefault(x => x is ContentSynchronizationStep) as ContentSynchronizationStep);
        _contentDeletionStep =
            new Lazy<ContentDeletionStep>(() =>
                Steps.FirstOrDefault(x => x is ContentDeletionStep) as ContentDeletionStep);

        _collectingContentJournalsStep = new Lazy<CollectingContentJournalsStep>(() =>
            Steps.FirstOrDefault(x => x is CollectingContentJournalsStep) as CollectingContentJournalsStep);

        _stopwatch.Restart();
    }

    public string IndexingJobId { get; }
    public DateTime StartTime { get; }
    protected Exception? Exception { get; set; }

    internal ContentTypeSynchronizationStep? ContentTypeSynchronizationStep => _contentTypeSynchronizationStep.Value;
    internal ContentSynchronizationStep? ContentSynchronizationStep => _contentSynchronizationStep.Value;
    internal ContentDeletionStep? ContentDeletionStep => _contentDeletionStep.Value;
    internal CollectingContentJournalsStep? CollectingContentJournalsStep => _collectingContentJournalsStep.Value;

    /// <summary>
    /// Collects journal ids from content batches, then from deletion batches, keeping only the
    /// first occurrence of each id. For example, responses with ids A, B, A give [A, B]. Batches
    /// without a response or journal id are skipped.
    /// </summary>
    internal IReadOnlyList<string> GetSentJournalIds()
    {
        List<string> journalIds = [];
        HashSet<string> seenJournalIds = new(StringComparer.Ordinal);

        foreach (ContentSynchronizationBatch batch in GetStepBatches())
        {
            if (batch.Response?.TryGetJournalId(out string? journalId) is true && seenJournalIds.Add(journalId))
            {
                journalIds.Add(journalId);
            }
        }

        return journalIds;
    }

    protected CancellationToken CancellationToken { get; }

    /// <summary>
    /// Throws if the token is canceled. Otherwise it settles the last started step and then starts
    /// the first NotStarted step, but only if that step is of type TStep, so steps have to be
    /// started in list order or nothing starts.
    /// </summary>
    public void StartStep<TStep>(bool throwIfPreviousStepFailed = true) where TStep : GraphSynchronizationStep
    {
        CancellationToken.ThrowIfCancellationRequested();

        // The latest step that has left NotStarted is the one whose result decides whether the
        // next step may run.
        GraphSynchronizationStep? previousStep = Steps.LastOrDefault(s => s.Status != GraphSynchronizationStepStatus.NotStarted);

        if (previousStep != null && previousStep.Status != GraphSynchronizationStepStatus.Completed)
        {
            // A step that is still running is taken to have finished once the next step starts.
            if (previousStep.Status == GraphSynchronizationStepStatus.Running)
            {
                previousStep.StopExecution(GraphSynchronizationStepStatus.Completed);
            }
            else if (previousStep.Status == GraphSynchronizationStepStatus.Canceled)
            {
                // A canceled step stops the run as a cancellation, whatever
                // throwIfPreviousStepFailed says.
                throw new OperationCanceledException(CancellationToken);
            }
            else if (throwIfPreviousStepFailed)
            {
                // A failed step ends the run with the summary as the message, unless the caller
                // passed false to carry on past the failure.
                throw new ContentSynchronizationException(GetSummary());
            }
        }

        (Steps.FirstOrDefault(s => s.Status == GraphSynchronizationStepStatus.NotStarted) as TStep)?
            .StartExecution();
    }

    /// <summary>
    /// Cancels in order of priority: the running step, or else nothing if a step is already
    /// canceled, or else the first step not yet started, or else the last started step if it has
    /// not already failed or completed. Calling it again therefore changes nothing.
    /// </summary>
    public void Cancel()
    {
        GraphSynchronizationStep? runningStep = Steps.FirstOrDefault(s => s.Status == GraphSynchronizationStepStatus.Running);

        if (runningStep != null)
        {
            runningStep.StopExecution(GraphSynchronizationStepStatus.Canceled);
            return;
        }

        if (Steps.Any(s => s.Status == GraphSynchronizationStepStatus.Canceled))
        {
            return;
        }

        GraphSynchronizationStep? notStartedStep = Steps.FirstOrDefault(s => s.Status == GraphSynchronizationStepStatus.NotStarted);

        if (notStartedStep != null)
        {
            notStartedStep.StopExecution(GraphSynchronizationStepStatus.Canceled);
            return;
        }

        GraphSynchronizationStep? lastStep = Steps.LastOrDefault(s => s.Status != GraphSynchronizationStepStatus.NotStarted);

        if (lastStep != null && lastStep.Status is not GraphSynchronizationStepStatus.Failed and not GraphSynchronizationStepStatus.Completed)
        {
            lastStep.StopExecution(GraphSynchronizationStepStatus.Canceled);
        }
    }

    /// <summary>
    /// Marks the current step as Failed and always throws, with a summary that already includes the
    /// exception text, because Exception is set before GetSummary runs.
    /// </summary>
    public void Fail(Exception? exception = null)
    {
        // An exception that StartStep or an earlier Fail has already thrown is ignored, so the
        // failure is not recorded or wrapped a second time.
        if (exception is ContentSynchronizationException)
        {
            return;
        }

        Exception = exception;
        // GetRunningStep falls back to the last started step, then to the first step, so Steps
        // must not be empty here.
        GetRunningStep().StopExecution(GraphSynchronizationStepStatus.Failed);

        throw new ContentSynchronizationException(GetSummary(), Exception);
    }

    /// <summary>
    /// Does nothing if the run has no content type step. The counts default to 0 when the caller
    /// leaves them out.
    /// </summary>
    public void FinishContentTypeStep(GraphSynchronizationStepStatus status, Response? response, int contentTypes = 0, int languages = 0)
    {
        ContentTypeSynchronizationStep? step = ContentTypeSynchronizationStep;

        if (step is null)
        {
            return;
        }

        step.StopExecution(status);
        step.Response = response;
        step.NumberOfContentTypes = contentTypes;
        step.NumberOfLanguages = languages;
    }

    public void FinishContentStep(GraphSynchronizationStepStatus status, Response? response = null)
    {
        ContentSynchronizationStep? step = ContentSynchronizationStep;

        if (step is null)
        {
            return;
        }

        // A final response is recorded as one more batch sized by its SentItemsCount, so its
        // journal id shows up in GetSentJournalIds.
        if (response is not null)
        {
            step.AddBatch(new ContentSynchronizationBatch(response.SentItemsCount) { Response = response });
        }

        step.StopExecution(status);
    }

    /// <summary>
    /// Stores an interim job status. Its failing journals are deduplicated by ordinal comparison
    /// and replace any list stored earlier.
    /// </summary>
    public void UpdateJournalStatus(IndexingJobStatusModel jobStatusModel)
    {
        CollectingContentJournalsStep? step = CollectingContentJournalsStep;

        if (step is null)
        {
            return;
        }

        step.JobStatus = jobStatusModel;
        step.FailedJournalIds = jobStatusModel.FailingJournals.Distinct(StringComparer.Ordinal).ToList();
    }

    public void StartReadingJournals(int count)
    {
        CollectingContentJournalsStep?.StartReadingJournals(count);
    }

    public void AddJournal(CollectingContentJournalsStepModel journal)
    {
        CollectingContentJournalsStep?.AddJournal(journal);
    }

    /// <summary>
    /// Closes the journal step and builds the final list of failed journal ids. Journals with
    /// failed items come first, in the order their batches were sent, and failing journals reported
    /// by the job status follow.
    /// </summary>
    public void FinishJournalStep(GraphSynchronizationStepStatus status, Response? response = null, IndexingJobStatusModel? jobStatusModel = null)
    {
        CollectingContentJournalsStep? step = CollectingContentJournalsStep;

        if (step is null)
        {
            return;
        }

        // Once the job is finished (Done, Success or Error), its failing list is taken as
        // complete. Before then, the ids stored by UpdateJournalStatus are merged with any new
        // ones. Both sources are read here, before FailedJournalIds is replaced below.
        IEnumerable<string> failingJournals = jobStatusModel?.Status is IndexingJobStatus.Done or IndexingJobStatus.Success or IndexingJobStatus.Error
            ? jobStatusModel.FailingJournals
            : step.FailedJournalIds.Concat(jobStatusModel?.FailingJournals ?? Array.Empty<string>());

        step.StopExecution(status);
        step.Response = response;
        step.JobStatus = jobStatusModel;

        // Maps each sent journal id to its position. GetSentJournalIds already removes duplicates,
        // so ToDictionary can't meet a duplicate key.
        var sentOrder = GetSentJournalIds()
            .Select((journalId, index) => (JournalId: journalId, Index: index))
            .ToDictionary(x => x.JournalId, x => x.Index, StringComparer.Ordinal);

        // For example, if the sent order is J1, J2, J3, the journals with failures are J3, J1 and
        // J9, and the failing list is J2, J1, the result is J1, J3, J9, J2. J9 was never sent, so
        // it sorts last, and the later J1 is dropped.
        step.FailedJournalIds = (step.Journals ?? [])
            .Where(x => x.Failed > 0)
            .OrderBy(x => sentOrder.TryGetValue(x.JournalId, out int index) ? index : int.MaxValue)
            .Select(x => x.JournalId)
            .Concat(failingJournals)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    public void AddContentBatch(ContentSynchronizationBatch batch)
    {
        ContentSynchronizationStep?.AddBatch(batch);
    }

    public void AddContentDeletionBatch(ContentSynchronizationBatch batch)
    {
        ContentDeletionStep?.AddBatch(batch);
    }

    /// <summary>
    /// Either step may be missing, and a missing step adds no batches instead of a null.
    /// </summary>
    private IEnumerable<ContentSynchronizationBatch> GetStepBatches()
    {
        IEnumerable<ContentSynchronizationBatch> stepBatches = ContentSynchronizationStep?.Batches ?? Enumerable.Empty<ContentSynchronizationBatch>();
        IEnumerable<ContentSynchronizationBatch>? deletionBatches = ContentDeletionStep?.Batches;

        return stepBatches.Concat(deletionBatches ?? Enumerable.Empty<ContentSynchronizationBatch>());
    }

    public void AddContentWarning(PublicContentReference contentReference, GraphSynchronizationErrorType type, string message)
    {
        ContentSynchronizationStep?.AddContentWarning(contentReference, type, message);
    }

    public void AddMediaTextTooLarge()
    {
        ContentSynchronizationStep?.AddMediaTextTooLarge();
    }

    public void AddContentTypeWarning(ContentType contentType, GraphSynchronizationErrorType type, string message)
    {
        ContentTypeSynchronizationStep?.AddContentTypeWarning(contentType, type, message);
    }

    public string GetSummary()
    {
        // The journal link is shown only when the journal step is in the Registered state.
        var useLink = CollectingContentJournalsStep?.Registration is JobResultRegistration.Registered;
        StringBuilder builder = new StringBuilder(_name);
        builder.Append(" run ");
        // Any status not listed, such as NotStarted as the overall result, is reported as
        // "failed!".
        string resultStates = GetOverallStatus() switch
        {
            GraphSynchronizationStepStatus.Completed => "completed!",
            GraphSynchronizationStepStatus.Canceled => "was canceled!",
            GraphSynchronizationStepStatus.Failed => "failed!",
            GraphSynchronizationStepStatus.Running => "is still running!",
            _ => "failed!"
        };

        builder.Append(resultStates);
        builder.Append("<br/>");
        builder.Append("Correlation ID: ");

        if (useLink)
        {
            builder.Append($"<a href=\"{PathToJournal.Value}{IndexingJobId}\" target=\"_blank\">");
        }

        builder.Append(IndexingJobId);

        if (useLink)
        {
            builder.Append("</a>");
        }

        // The full exception text, stack trace included, is added to the summary.
        if (Exception is not null)
        {
            builder.Append("<br/>");
            builder.Append(Exception.ToString());
        }

        // Steps that never started are left out, but the others keep their position in the whole
        // list, so the numbering can skip, for example "2 of 4" followed by "4 of 4".
        for (int i = 0; i < Steps.Count; i++)
        {
            GraphSynchronizationStep step = Steps[i];
            if (step.Status != GraphSynchronizationStepStatus.NotStarted)
            {
                builder.Append("<br/>");
                step.AppendStepSummary(builder, i + 1, Steps.Count);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Reports the step GetRunningStep picks, numbered by its position in Steps.
    /// </summary>
    public string GetCurrentStepStatus()
    {
        StringBuilder builder = new StringBuilder();
        GraphSynchronizationStep currentStep = GetRunningStep();
        currentStep.AppendStepNumberAndRunningTime(builder, this.Steps.IndexOf(currentStep) + 1, Steps.Count);
        currentStep.AppendStepStatus(builder);
        return builder.ToString();
    }

    /// <summary>
    /// Picks the running step, or else the last step that has started, or else the first step. It
    /// throws if Steps is empty.
    /// </summary>
    private GraphSynchronizationStep GetRunningStep()
    {
        return Steps.FirstOrDefault(s => s.Status == GraphSynchronizationStepStatus.Running) ??
            Steps.LastOrDefault(s => s.Status != GraphSynchronizationStepStatus.NotStarted) ??
            Steps.First();
    }

    /// <summary>
    /// Failed outranks Canceled, which outranks Completed. For example, Completed, Failed, Canceled
    /// gives Failed.
    /// </summary>
    private GraphSynchronizationStepStatus GetOverallStatus()
    {
        if (Steps.Any(s => s.Status == GraphSynchronizationStepStatus.Failed))
        {
            return GraphSynchronizationStepStatus.Failed;
        }

        if (Steps.Any(s => s.Status == GraphSynchronizationStepStatus.Canceled))
        {
            return GraphSynchronizationStepStatus.Canceled;
        }

        // With no steps at all, All returns true, so the result is Completed and Last below is
        // never reached on an empty list.
        if (Steps.All(s => s.Status == GraphSynchronizationStepStatus.Completed))
        {
            return GraphSynchronizationStepStatus.Completed;
        }

        // Mixed states without any failure or cancellation take the last step's status. For
        // example, Completed then Running gives Running.
        return Steps.Last().Status;
    }
}
