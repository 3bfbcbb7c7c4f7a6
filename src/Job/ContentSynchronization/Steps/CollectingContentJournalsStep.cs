/*
 * The last step of a synchronization: the journal ids sent are registered as the job's result,
 * the job status is polled and every journal is read back. It holds the registration state (which
 * HandleErrorsAsync uses to resend), the last job status, the response of a failed call, the
 * journals read with their item counts and the failed journal ids, which the summary links to.
 */
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;
using System.Text;
using System.Web;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

internal sealed class CollectingContentJournalsStep : GraphSynchronizationStep
{
    private int _journalsToRead;

    public JobResultRegistration Registration { get; set; }
    public IndexingJobStatusModel? JobStatus { get; set; }
    public List<string> FailedJournalIds { get; set; } = [];
    public Response? Response { get; set; }

    /// <summary>
    /// Null until the journals are read.
    /// </summary>
    public List<CollectingContentJournalsStepModel>? Journals { get; private set; }

    public void StartReadingJournals(int count)
    {
        _journalsToRead = count;
        Journals = [];
    }

    public void AddJournal(CollectingContentJournalsStepModel journal) => (Journals ??= []).Add(journal);

    public override void AppendStepSummary(StringBuilder summaryBuilder, int stepNumber, int totalSteps)
    {
        AppendStepNumberAndRunningTime(summaryBuilder, stepNumber, totalSteps);
        summaryBuilder.Append("Collect journals | Journals: ").Append(Journals?.Count ?? 0);
        if (Journals is not null)
        {
            summaryBuilder.Append(" • Indexed: ").Append(Journals.Sum(j => j.Indexed))
                .Append(" • Unchanged: ").Append(Journals.Sum(j => j.Unchanged))
                .Append(" • Removed: ").Append(Journals.Sum(j => j.Removed))
                .Append(" • Failed: ").Append(Journals.Sum(j => j.Failed))
                .Append(" • Unknown: ").Append(Journals.Sum(j => j.Unknown));
        }

        var error = Response?.Error is { } responseError ? FormatError(responseError) : JobStatus?.Error;
        if (!string.IsNullOrEmpty(error))
        {
            summaryBuilder.Append(" • Error: ").Append(HttpUtility.HtmlEncode(error));
        }

        if (FailedJournalIds.Count > 0)
        {
            AppendFailedBatches(summaryBuilder, FailedJournalIds.TakeWhile(_ => !IsSummaryToBig(summaryBuilder)));
        }
    }

    public override void AppendStepStatus(StringBuilder statusBuilder)
    {
        statusBuilder.Append(Status switch
        {
            GraphSynchronizationStepStatus.NotStarted => " Start collecting journals...",
            GraphSynchronizationStepStatus.Running when Journals is not null =>
                $" Reading journals: {Journals.Count} of {_journalsToRead}...",
            GraphSynchronizationStepStatus.Running when JobStatus is { } job =>
                $" Waiting for journals: {job.SucceededJournalIds + job.FailedJournalIds} of {job.TotalJournalIds} processed...",
            GraphSynchronizationStepStatus.Running => " Waiting for journals...",
            GraphSynchronizationStepStatus.Completed => " Collecting journals completed.",
            GraphSynchronizationStepStatus.Failed => " Collecting journals completed with errors.",
            GraphSynchronizationStepStatus.Canceled => " Collecting journals was canceled.",
            _ => string.Empty
        });
    }
}
