/*
 * Holds the two field paths of one link; the constructor rejects null, empty or whitespace values,
 * though the init setters can still replace them during object initialization.
 */
using System.Diagnostics;

namespace Dalnonix.Graph.Cms.ContentTypes.Links;

[DebuggerDisplay("{From}: {To}")]
internal sealed class ContentLinkSchema
{
    public ContentLinkSchema(string from, string to)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(from);
        ArgumentException.ThrowIfNullOrWhiteSpace(to);
        From = from;
        To = to;
    }

    public string From { get; init; }

    public string To { get; init; }
}
