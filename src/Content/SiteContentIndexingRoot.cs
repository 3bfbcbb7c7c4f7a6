/*
 * The indexing root the add-on registers itself: the site's root, under which the start page, the
 * other pages and the global assets hang, so that the full synchronization job sends all of them.
 */
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Content;

internal sealed class SiteContentIndexingRoot : IContentIndexingRoot
{
    public string Name => "default";

    public ContentReference ContentRoot => ContentReference.RootPage;
}
