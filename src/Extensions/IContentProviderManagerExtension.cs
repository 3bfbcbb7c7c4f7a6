/*
 * Lists every descendant under a root together with its model type, asking the provider that owns
 * each node for that node's children.
 */
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Extensions;

internal static class IContentProviderManagerExtension
{
    public static IEnumerable<(ContentReference ContentLink, Type ModelType)> GetDescendantsWithTypes(this IContentProviderManager contentProviderManager, ContentReference root)
    {
        var provider = contentProviderManager.ProviderMap.GetProvider(root);
        var children = provider.GetChildrenReferences<IContent>(root, null, -1, -1);

        foreach (var child in children)
        {
            yield return new ValueTuple<ContentReference, Type>(child.ContentLink, child.ModelType);

            // The recursion makes the order depth-first, with each child before its own subtree,
            // and results stream lazily, so nothing is fetched until the sequence is enumerated.
            foreach (var grandChild in GetDescendantsWithTypes(contentProviderManager, child.ContentLink))
            {
                yield return grandChild;
            }
        }
    }
}
