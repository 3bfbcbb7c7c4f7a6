/*
 * Result of extracting text from media: text found, no text, or no result.
 */
namespace Dalnonix.Graph.Cms.Media;

internal enum TextExtractionKind
{
    Extracted,
    NoText,
    NoResult,
}
