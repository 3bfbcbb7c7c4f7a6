/*
 * Base for synchronization steps, holding each step's status and a stopwatch for its running time,
 * plus shared helpers that write HTML summary fragments. StartExecution moves a step from
 * NotStarted to Running and starts timing, and StopExecution stops timing and records the final
 * status. Derived steps then use the step number, running time, error formatting and failed batch
 * helpers when building their summaries.
 */
using EPiServer.Shell;
using Dalnonix.Graph.Cms.Client.Responses;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Web;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

internal abstract class GraphSynchronizationStep
{
    /// <summary>
    /// The journal stream address is resolved once, on first use, and reused for every failed batch
    /// link.
    /// </summary>
    private static readonly Lazy<string> PathToJournalStream = new(() =>
        $"{Paths.ToResource(typeof(GraphSynchronizationStep), "Journal")}/Stream?journalId=");

    protected Stopwatch Stopwatch { get; } = new();

    public GraphSynchronizationStepStatus Status { get; set; } = GraphSynchronizationStepStatus.NotStarted;

    public abstract void AppendStepStatus(StringBuilder statusBuilder);

    public abstract void AppendStepSummary(StringBuilder summaryBuilder, int stepNumber, int totalSteps);

    /// <summary>
    /// Only a NotStarted step can start, so repeated calls neither restart the clock nor reset the
    /// status.
    /// </summary>
    public virtual void StartExecution()
    {
        if (Status is not GraphSynchronizationStepStatus.NotStarted)
        {
            return;
        }

        Stopwatch.Restart();
        Status = GraphSynchronizationStepStatus.Running;
    }

    public virtual void StopExecution(GraphSynchronizationStepStatus status)
    {
        // The method returns early only when the status is no longer Running while the stopwatch
        // still runs. In every other case it stops the stopwatch and overwrites the status.
        if (Status is not GraphSynchronizationStepStatus.Running && Stopwatch.IsRunning)
        {
            return;
        }

        Stopwatch.Stop();
        Status = status;
    }

    public virtual void AppendStepNumberAndRunningTime(StringBuilder sb, int stepNumber, int totalSteps)
    {
        // add step number
        sb.Append('[').Append(stepNumber).Append('/').Append(totalSteps).Append(']').Append(' ');

        // add elapsed running time
        AppendRunningTime(sb);
        sb.Append(' ');
    }

    private void AppendRunningTime(StringBuilder sb)
    {
        sb.Append('(').Append(Stopwatch.Elapsed.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture))
            .Append(')');
    }

    /// <summary>
    /// True only when the length is strictly greater than the limit, which is 3500 characters
    /// unless the caller gives another.
    /// </summary>
    protected static bool IsSummaryToBig(StringBuilder summaryBuilder, int limit = 3500)
    {
        return summaryBuilder.Length > limit;
    }

    protected static string FormatError(ResponseError error)
    {
        // A positive status is prefixed to the message, so 404 and "Not found" give "404: Not
        // found". A status of zero or less leaves the bare message.
        return error.Status > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{error.Status}: {error.Message}")
            : error.Message;
    }

    protected static void AppendFailedBatches(StringBuilder summaryBuilder, IEnumerable<string> failedJournals)
    {
        // New line in the UI
        summaryBuilder.Append("<br/>");
        summaryBuilder.Append("<b>Failed batches:</b>");
        summaryBuilder.Append("<ul>");
        foreach (var journalId in failedJournals)
        {
            summaryBuilder.Append("<li>");
            // Each journal id becomes a link to the journal stream with the id appended to the
            // query. The link opens in a new tab and shows the id as its text.
            summaryBuilder.Append("<a href=\"").Append(PathToJournalStream.Value).Append(journalId)
                .Append("\" target=\"_blank\">").Append(journalId).Append("</a>");
            summaryBuilder.Append("</li>");
        }

        summaryBuilder.Append("</ul>");
    }
}
