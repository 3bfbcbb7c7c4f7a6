/*
 * Raised by ContentIndexer after each document it sent directly was accepted, with the item, its
 * language routing and an optional payload (the tracked size of that version). Handlers run one
 * after the other.
 */
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Content;

internal sealed class ContentIndexEvents
{
    public event Func<ContentReference, string?, object?, Task>? ContentIndexed;

    public async Task OnContentIndexed(ContentReference contentReference, string? languageRouting, object? payload)
    {
        foreach (var handler in ContentIndexed?.GetInvocationList().Cast<Func<ContentReference, string?, object?, Task>>() ?? [])
        {
            await handler(contentReference, languageRouting, payload);
        }
    }
}
