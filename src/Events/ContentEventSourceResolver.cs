/*
 * Tells which path caused a content change by reading request-scoped context: an active transfer
 * context means import, a current content link means the editing UI, and anything else is unknown.
 */
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Core;
using EPiServer.Framework;

namespace Dalnonix.Graph.Cms.Events;

sealed class ContentEventSourceResolver : IContentEventSourceResolver
{
    private readonly CurrentContentContext _currentContentContext;
    private readonly ContextCache _contextCache;

    public ContentEventSourceResolver(CurrentContentContext currentContentContext, ContextCache contextCache)
    {
        _currentContentContext = currentContentContext;
        _contextCache = contextCache;
    }

    public ContentEventSource Resolve()
    {
        // This check runs first, so an import wins even when a current content link is also set.
        if (_contextCache["CurrentITransferContext"] != null)
        {
            return ContentEventSource.Import;
        }

        if (!ContentReference.IsNullOrEmpty(_currentContentContext.ContentLink))
        {
            return ContentEventSource.EditUI;
        }

        return ContentEventSource.Unknown;
    }
}
