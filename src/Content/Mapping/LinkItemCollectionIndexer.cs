/*
 * Converts a link collection into a list of "Link" components by handing each item to the
 * single-link converter.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Globalization;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web.Routing;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Json;

namespace Dalnonix.Graph.Cms.Content.Mapping;

class LinkItemCollectionIndexer : PropertyIndexer<PropertyLinkCollection, IEnumerable<IndexedComponent>?>
{
    private readonly LinkItemIndexer _linkItemIndexer;

    public LinkItemCollectionIndexer(LinkItemIndexer linkItemIndexer)
    {
        _linkItemIndexer = linkItemIndexer;
    }

    public override async Task<IEnumerable<IndexedComponent>?> ToPublicAsync(PropertyLinkCollection property, PropertyMappingContext mappingContext)
    {
        if (property.Value is LinkItemCollection items)
        {
            List<IndexedComponent> indexedItems = new();

            for (var i = 0; i < items.Count; i++)
            {
                // Each item gets its own key with an index suffix; for example, key "links"
                // becomes "links[0]", "links[1]". The with expression copies the context, so the
                // caller's key is left unchanged.
                var indexedItem = await _linkItemIndexer.ToPublicAsync(items[i], mappingContext with { Key = $"{mappingContext.Key}[{i}]" });

                // Items that convert to null are skipped, so the key indexes can have gaps
                // compared with the output positions.
                if (indexedItem is not null)
                {
                    indexedItems.Add(indexedItem);
                }
            }

            return indexedItems;
        }

        // A value that is not a LinkItemCollection, including null, gives null rather than an
        // empty list.
        return null;
    }
}
