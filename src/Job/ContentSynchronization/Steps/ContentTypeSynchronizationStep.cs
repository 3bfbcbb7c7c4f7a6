/*
 * Records, for the content type sending step, which content types were skipped or drew warnings,
 * and turns that together with the sent count and the service response into an HTML summary and a
 * one-line status text. Callers add entries through AddContentTypeWarning and set the counts and
 * Response while the step runs. The job then asks for AppendStepSummary and AppendStepStatus to
 * build its report. The summary is a header line followed, only when there is anything to list, by
 * a bulleted Warnings section that groups content types by message.
 */
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Client.Responses;
using System.Text;
using System.Web;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

internal sealed class ContentTypeSynchronizationStep : GraphSynchronizationStep
{
    /// <summary>
    /// Both lists stay null until the first entry of their kind arrives, so every reader treats
    /// null as empty.
    /// </summary>
    private List<(ContentType, string)>? Warnings { get; set; }
    private List<(ContentType, string)>? Skipped { get; set; }

    public int NumberOfContentTypes { get; set; }
    public int NumberOfLanguages { get; set; }
    public Response? Response { get; set; }

    /// <summary>
    /// Only Skipped and Warning entries are kept; any other error type falls through the switch and
    /// is dropped without a trace.
    /// </summary>
    public void AddContentTypeWarning(ContentType contentType, GraphSynchronizationErrorType type, string message)
    {
        switch (type)
        {
            case GraphSynchronizationErrorType.Skipped:
                Skipped ??= [];
                Skipped.Add((contentType, message));
                break;

            case GraphSynchronizationErrorType.Warning:
                Warnings ??= [];
                Warnings.Add((contentType, message));
                break;
        }
    }

    public override void AppendStepSummary(StringBuilder summaryBuilder, int stepNumber, int totalSteps)
    {
        // The skipped count is computed once and shared by the header and the warnings section, so
        // both agree on whether anything was skipped.
        var skippedTypes = Skipped?.Count ?? 0;

        AppendSummaryHeader(summaryBuilder, stepNumber, totalSteps, skippedTypes);
        AppendSummaryWarnings(summaryBuilder, skippedTypes);
    }

    private void AppendSummaryHeader(StringBuilder summaryBuilder, int stepNumber, int totalSteps, int skippedTypes)
    {
        // Step N/M, Running time, and Elapsed running time
        AppendStepNumberAndRunningTime(summaryBuilder, stepNumber, totalSteps);

        // Total content when completed
        summaryBuilder.Append("Send content types | Sent: ").Append(NumberOfContentTypes);

        if (skippedTypes > 0)
        {
            summaryBuilder.Append(" • Skipped: ").Append(skippedTypes);
        }

        // Cases are tried in order and only the first match is appended, so an Error response
        // hides any warning text; a response whose Error or Warning message is null adds nothing.
        // Messages are HTML-encoded because the summary is rendered as HTML.
        if (Response is not null)
        {
            switch (Response)
            {
                case { Result: Result.Error, Error.Message: not null }:
                    summaryBuilder.Append(" • Error: ").Append(HttpUtility.HtmlEncode(Response.Error.Message));
                    break;
                case { Result: Result.Warning, WarningMessage: not null }:
                    summaryBuilder.Append(" • Warning: ").Append(HttpUtility.HtmlEncode(Response.WarningMessage));
                    break;
            }
        }
    }

    private void AppendSummaryWarnings(StringBuilder summaryBuilder, int skippedTypes)
    {
        // The Warnings block is written only when at least one warning or skipped entry exists, so
        // a clean run shows just the header.
        if ((Warnings is {Count: > 0}) || skippedTypes > 0)
        {
            // New line in the UI
            summaryBuilder.Append("<br/>");
            summaryBuilder.Append("<b>Warnings:</b>");
            summaryBuilder.Append("<ul>");

            // Warnings are grouped by message with the message first. For example, entries (A,
            // "m") and (B, "m") give "<li>m: A, B</li>". Each type shows its DisplayName, or its
            // Name when DisplayName is null.
            foreach (var warningContentTypePairs in Warnings?.GroupBy(w => w.Item2) ?? [])
            {
                summaryBuilder.Append("<li>").Append(warningContentTypePairs.Key).Append(": ");
                summaryBuilder.AppendJoin(", ", warningContentTypePairs.Select(x => x.Item1.DisplayName ?? x.Item1.Name));
                summaryBuilder.Append("</li>");
            }

            // Skipped entries are also grouped by message but written names first, so (C, "r")
            // gives "<li>C: skipped due to r</li>".
            foreach (var skippedContentTypePairs in Skipped?.GroupBy(x => x.Item2) ?? [])
            {
                summaryBuilder.Append("<li>");
                summaryBuilder.AppendJoin(", ", skippedContentTypePairs.Select(x => x.Item1.DisplayName));
                summaryBuilder.Append(": skipped due to ").Append(skippedContentTypePairs.Key).Append("</li>");
            }

            summaryBuilder.Append("</ul>");
        }
    }

    public override void AppendStepStatus(StringBuilder statusBuilder)
    {
        // A status outside the listed values adds an empty string, leaving the status text
        // unchanged.
        var statusMessage = Status switch
        {
            GraphSynchronizationStepStatus.NotStarted => " Start sending content types...",
            GraphSynchronizationStepStatus.Running => " Sending content types...",
            GraphSynchronizationStepStatus.Completed => " Sending content types completed.",
            GraphSynchronizationStepStatus.Failed => " Sending content types completed with errors.",
            GraphSynchronizationStepStatus.Canceled => " Sending content types was canceled.",
            _ => string.Empty
        };
        statusBuilder.Append(statusMessage);
    }
}
