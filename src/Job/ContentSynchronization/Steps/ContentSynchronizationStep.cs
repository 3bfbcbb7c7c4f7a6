/*
 * The content sending step: its batches (see ContentBatchSynchronizationStep), plus the warnings
 * recorded for single content items while they were mapped and the number of media items whose
 * extracted text was over the size limit and left out. Those are listed under Warnings in the
 * summary, grouped by message as the content type step does.
 */
using Dalnonix.Graph.Cms.Content.Models;
using System.Collections.Concurrent;
using System.Text;
using System.Web;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

internal sealed class ContentSynchronizationStep(int mediaTextMaxSize)
    : ContentBatchSynchronizationStep("Send content", "Sending content", "Sent")
{
    private readonly ConcurrentQueue<(PublicContentReference Content, GraphSynchronizationErrorType Type, string Message)> _warnings = new();
    private int _mediaTextTooLarge;

    public void AddContentWarning(PublicContentReference contentReference, GraphSynchronizationErrorType type, string message)
        => _warnings.Enqueue((contentReference, type, message));

    public void AddMediaTextTooLarge() => Interlocked.Increment(ref _mediaTextTooLarge);

    public override void AppendStepSummary(StringBuilder summaryBuilder, int stepNumber, int totalSteps)
    {
        base.AppendStepSummary(summaryBuilder, stepNumber, totalSteps);

        if (_warnings.IsEmpty && _mediaTextTooLarge == 0)
        {
            return;
        }

        summaryBuilder.Append("<br/><b>Warnings:</b><ul>");
        if (_mediaTextTooLarge > 0)
        {
            summaryBuilder.Append("<li>Media text over ").Append(mediaTextMaxSize).Append(" bytes left out: ")
                .Append(_mediaTextTooLarge).Append("</li>");
        }

        // Warnings read "message: A, B"; skipped items read "A, B: skipped due to message".
        foreach (var group in _warnings.GroupBy(w => (w.Type, w.Message)).TakeWhile(_ => !IsSummaryToBig(summaryBuilder)))
        {
            var items = HttpUtility.HtmlEncode(string.Join(", ", group.Select(w => w.Content).Distinct()));
            var message = HttpUtility.HtmlEncode(group.Key.Message);
            summaryBuilder.Append("<li>").Append(group.Key.Type == GraphSynchronizationErrorType.Skipped
                ? $"{items}: skipped due to {message}"
                : $"{message}: {items}").Append("</li>");
        }

        summaryBuilder.Append("</ul>");
    }
}
