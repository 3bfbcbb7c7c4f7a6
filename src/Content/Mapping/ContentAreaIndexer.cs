/*
 * Maps a content area to a list of IndexedComponent by passing each item to ContentAreaItemIndexer
 * and dropping the items that map to null.
 */
using EPiServer.Core;
using EPiServer.SpecializedProperties;

using Dalnonix.Graph.Cms.Content.Models;

using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class ContentAreaIndexer : PropertyIndexer<PropertyContentArea, IEnumerable<IndexedComponent>>
{
    private readonly ContentAreaItemIndexer _contentAreaItemIndexer;

    public ContentAreaIndexer(ContentAreaItemIndexer contentAreaItemIndexer)
    {
        _contentAreaItemIndexer = contentAreaItemIndexer;
    }

    public override async Task<IEnumerable<IndexedComponent>> ToPublicAsync(PropertyContentArea property, PropertyMappingContext mappingContext)
    {
        if (property.Value is ContentArea contentArea)
        {
            var publicItems = new List<IndexedComponent>();

            for (var i = 0; i < contentArea.Items.Count; i++)
            {
                // Each item's key gets its index, so key "mainArea" gives "mainArea[2]" for the
                // third item; the true argument is passed through unchanged.
                var publicItem = await _contentAreaItemIndexer.ToPublicAsync(contentArea.Items[i], mappingContext with { Key = $"{mappingContext.Key}[{i}]" }, true);

                if (publicItem is not null)
                {
                    publicItems.Add(publicItem);
                }
            }

            return publicItems;
        }

        // A value that is not a ContentArea gives null, while an area whose items all drop out
        // gives an empty list.
        return null;
    }
}
