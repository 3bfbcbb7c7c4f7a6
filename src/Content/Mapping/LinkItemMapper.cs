/*
 * Turns a link item property into an indexed component named Link that holds a URL and the link's
 * title, text and target. MapToModelAsync unwraps the property value and passes it to MapAsync,
 * which can also be called directly with a bare LinkItem. Each text field's key is built by
 * PropertyKeyMapper from a short-lived string property definition, so these keys follow the same
 * naming rules as other string properties.
 */
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class LinkItemMapper : PropertyMapper<PropertyLinkItem, IndexedComponent>, ISystemPropertyMapper
{
    private readonly PublicUrlResolver _publicUrlResolver;
    private readonly PropertyDefinitionType _stringPropertyType;

    public LinkItemMapper(
        PublicUrlResolver publicUrlResolver,
        IPropertyDefinitionTypeRepository propertyDefinitionTypeRepository
    )
    {
        _publicUrlResolver = publicUrlResolver;
        // The string property type is loaded once here and reused for every definition that
        // AddPropertyIfNotNull builds.
        _stringPropertyType = propertyDefinitionTypeRepository.Load(PropertyDataType.String);
    }

    public override async Task<IndexedComponent> MapToModelAsync(
        PropertyLinkItem propertyData,
        PropertyMappingContext mappingContext,
        CancellationToken cancellationToken
    )
    {
        if (propertyData.Value is LinkItem linkItem)
        {
            return await MapAsync(linkItem, mappingContext, cancellationToken);
        }

        // A value that is not a LinkItem, such as null, yields null even though the return type is
        // non-nullable.
        return null!;
    }

    private const string Link = "Link";

    public async Task<IndexedComponent> MapAsync(
        LinkItem linkItem,
        PropertyMappingContext mappingContext,
        CancellationToken cancellationToken
    )
    {
        var indexedLink = new IndexedComponent { TypeName = Link };

        if (!string.IsNullOrEmpty(linkItem.Href))
        {
            var resolvedUrl = await _publicUrlResolver.ResolveAsync(linkItem.Href, mappingContext, cancellationToken);
            // If the resolver returns null, the raw Href is stored as the default URL so the link
            // is still indexed. The "url" key is added without any type or indexing suffix.
            indexedLink.Properties.Add("url", resolvedUrl ?? new IndexedContentUrl { Default = linkItem.Href });
        }

        // Title and target are queryable, while text is searchable, and empty or null values are
        // left out entirely. A link with only an Href therefore produces a component holding just
        // "url".
        AddPropertyIfNotNull(indexedLink.Properties, "title", linkItem.Title, IndexingType.Queryable);
        AddPropertyIfNotNull(indexedLink.Properties, "text", linkItem.Text, IndexingType.Searchable);
        AddPropertyIfNotNull(indexedLink.Properties, "target", linkItem.Target, IndexingType.Queryable);

        return indexedLink;
    }

    private void AddPropertyIfNotNull(
        IndexedContentProperties properties,
        string key,
        string value,
        IndexingType indexingType
    )
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // A new definition instance is created on every call. Because PropertyKeyMapper caches
        // keys per instance, each key here is computed afresh rather than read from that cache.
        var propertyDefinition = new PropertyDefinition
        {
            Name = key,
            Type = _stringPropertyType,
            IndexingType = indexingType,
        };

        properties.Add(PropertyKeyMapper.MapToIndexingFormat(propertyDefinition), value);
    }
}
