/*
 * Base of the steps that send content in batches (the content step and the deletion step). It
 * keeps every batch with its response in the order the parallel workers hand them in, tells
 * whether any batch got an error response, and writes the sent and failed counts and the distinct
 * batch errors into the summary.
 */
using Dalnonix.Graph.Cms.Client.Responses;
using System.Collections.Concurrent;
using System.Text;
using System.Web;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

internal abstract class ContentBatchSynchronizationStep(string action, string progressive, string doneLabel) : GraphSynchronizationStep
{
    private readonly ConcurrentQueue<ContentSynchronizationBatch> _batches = new();

    public IEnumerable<ContentSynchronizationBatch> Batches => _batches;

    public bool HasErrors => _batches.Any(b => b.Response?.Result == Result.Error);

    public void AddBatch(ContentSynchronizationBatch batch) => _batches.Enqueue(batch);

    private int Sent => _batches.Where(b => b.Response?.Result != Result.Error).Sum(b => b.Size);

    public override void AppendStepSummary(StringBuilder summaryBuilder, int stepNumber, int totalSteps)
    {
        AppendStepNumberAndRunningTime(summaryBuilder, stepNumber, totalSteps);

        var failed = _batches.Where(b => b.Response is { Result: Result.Error }).ToList();
        summaryBuilder.Append(action).Append(" | ").Append(doneLabel).Append(": ").Append(Sent);
        if (failed.Count > 0)
        {
            summaryBuilder.Append(" • Failed: ").Append(failed.Sum(b => b.Size));
        }

        // Batches failing for the same reason are listed once; the list stops once the summary
        // grows too big.
        var errors = failed.Select(b => FormatError(b.Response!.Error ?? new ResponseError())).Distinct().ToList();
        if (errors.Count > 0)
        {
            summaryBuilder.Append("<br/><b>Errors:</b><ul>");
            foreach (var error in errors.TakeWhile(_ => !IsSummaryToBig(summaryBuilder)))
            {
                summaryBuilder.Append("<li>").Append(HttpUtility.HtmlEncode(error)).Append("</li>");
            }

            summaryBuilder.Append("</ul>");
        }
    }

    public override void AppendStepStatus(StringBuilder statusBuilder)
    {
        statusBuilder.Append(Status switch
        {
            GraphSynchronizationStepStatus.NotStarted => $" Start {progressive.ToLowerInvariant()}...",
            GraphSynchronizationStepStatus.Running => $" {progressive}... {doneLabel}: {Sent}.",
            GraphSynchronizationStepStatus.Completed => $" {progressive} completed.",
            GraphSynchronizationStepStatus.Failed => $" {progressive} completed with errors.",
            GraphSynchronizationStepStatus.Canceled => $" {progressive} was canceled.",
            _ => string.Empty
        });
    }
}
