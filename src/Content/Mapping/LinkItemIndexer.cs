/*
 * Builds a "Link" component from one link item. The href is resolved to a public URL. Title, text
 * and target are added as string entries, keyed the same way as real string properties. The
 * collection converter calls the LinkItem overload directly for each item.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Globalization;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web.Routing;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping;

class LinkItemIndexer : PropertyIndexer<PropertyLinkItem, IndexedComponent?>
{
    private readonly PublicUrlResolver _urlResolver;
    private readonly PropertyDefinitionType _stringPropertyType;
    private const string Link = "Link";

    public LinkItemIndexer(PublicUrlResolver publicUrlResolver, IPropertyDefinitionTypeRepository propertyDefinitionTypeRepository)
    {
        _urlResolver = publicUrlResolver;
        // The string property type is loaded once here, so each text entry can be keyed as a
        // string-typed definition.
        _stringPropertyType = propertyDefinitionTypeRepository.Load(PropertyDataType.String);
    }

    public override async Task<IndexedComponent?> ToPublicAsync(PropertyLinkItem property, PropertyMappingContext mappingContext)
    {
        if (property.Value is LinkItem linkItem)
        {
            return await ToPublicAsync(linkItem, mappingContext);
        }

        return null;
    }

    public async Task<IndexedComponent?> ToPublicAsync(LinkItem linkItem, PropertyMappingContext mappingContext)
    {
        var indexedItem = new IndexedComponent()
        {
            TypeName = Link
        };

        // A link without an href gets no url entry at all.
        if (!string.IsNullOrEmpty(linkItem.Href))
        {
            var url = await _urlResolver.ResolveAsync(linkItem.Href, mappingContext);
            // If the resolver returns null, the raw href is kept as the default URL, so the link
            // still carries its address.
            indexedItem.Properties?.Add("url", url ?? new IndexedContentUrl { Default = linkItem.Href });
        }

        // Title and target are marked queryable and text is searchable; the indexing type passes
        // into the definition used to build each key.
        AddPropertyIfNotNull(indexedItem.Properties, "title", linkItem.Title, IndexingType.Queryable);
        AddPropertyIfNotNull(indexedItem.Properties, "text", linkItem.Text, IndexingType.Searchable);
        AddPropertyIfNotNull(indexedItem.Properties, "target", linkItem.Target, IndexingType.Queryable);

        return indexedItem;
    }

    private void AddPropertyIfNotNull(IDictionary<string, object>? properties, string key, string? value, IndexingType indexingType)
    {
        // Empty strings are skipped just like nulls.
        if (!string.IsNullOrEmpty(value))
        {
            // A temporary definition is built only to get the key format the mapper gives real
            // properties.
            properties!.Add(PropertyKeyMapper.MapToIndexingFormat(new PropertyDefinition()
            {
                Name = key,
                Type = _stringPropertyType,
                IndexingType = indexingType,
            }), value);
        }
    }
}
