/*
 * Converts a link collection into a list of "Link" components by handing each item to the
 * single-link converter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Globalization;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web.Routing;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping;

class LinkItemCollectionIndexer : PropertyMapper<PropertyLinkCollection, IEnumerable<IndexedComponent>?>, ISystemPropertyMapper
{
    private readonly LinkItemMapper _linkItemMapper;

    public LinkItemCollectionIndexer(LinkItemMapper linkItemMapper)
    {
        _linkItemMapper = linkItemMapper;
    }

    public override async Task<IEnumerable<IndexedComponent>?> MapToModelAsync(PropertyLinkCollection property, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        if (property.Value is LinkItemCollection items)
        {
            List<IndexedComponent> indexedItems = new();

            for (var i = 0; i < items.Count; i++)
            {
                // Each item gets its own key with an index suffix; for example, key "links"
                // becomes "links[0]", "links[1]". The with expression copies the context, so the
                // caller's key is left unchanged.
                var indexedItem = await _linkItemMapper.MapAsync(items[i], mappingContext with { Key = $"{mappingContext.Key}[{i}]" }, cancellationToken);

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
