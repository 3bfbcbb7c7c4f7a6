/*
 * Property bag whose keys match ignoring case, so "Title" and "title" collide.
 */
namespace Dalnonix.Graph.Cms.Content.Models;

internal class IndexedContentProperties : Dictionary<string, object?>
{
    public IndexedContentProperties()
        : base(StringComparer.OrdinalIgnoreCase)
    {
    }
}
