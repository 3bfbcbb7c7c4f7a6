/*
 * Records how text extraction ended and, when text was found, its Extract; NoText and NoResult are
 * shared instances that carry no Extract.
 */
using Dalnonix.Graph.Cms.Client.Models;

namespace Dalnonix.Graph.Cms.Media;

/// <summary>The outcome of text extraction for a media binary.</summary>
internal sealed record TextExtraction(TextExtractionKind Kind, Extract? Extract = null)
{
    public static TextExtraction NoText { get; } = new TextExtraction(TextExtractionKind.NoText, null);

    public static TextExtraction NoResult { get; } = new TextExtraction(TextExtractionKind.NoResult, null);
}
