/*
 * Picks the properties of a content item or block that are written into its document: set,
 * not metadata, defined on the content type (names compared ignoring case), indexed, and not
 * excluded for the type's base by a base-type provider (the provider writes those itself).
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content;

internal class CustomPropertyFilter
{
    private readonly MappedContentTypeRepository _contentTypeRepository;
    private readonly ContentTypeBaseSchemaResolver _contentTypeBaseSchemaResolver;

    public CustomPropertyFilter(MappedContentTypeRepository contentTypeRepository, ContentTypeBaseSchemaResolver contentTypeBaseSchemaResolver)
    {
        _contentTypeRepository = contentTypeRepository;
        _contentTypeBaseSchemaResolver = contentTypeBaseSchemaResolver;
    }

    public IEnumerable<(PropertyData Property, PropertyDefinition Definition)> GetProperties(IContentData content, ContentType contentType)
    {
        var definitions = _contentTypeRepository.PropertyDefinitionsLookup(contentType);
        var excludedProperties = _contentTypeBaseSchemaResolver.ResolveExcludedProperties(contentType.Base);

        foreach (var property in content.Property.Where(p => !p.IsNull && !p.IsMetaData))
        {
            if (definitions.TryGetValue(property.Name, out var definition) && definition.ShouldBeIndexed() && !excludedProperties.Contains(definition.Name))
            {
                yield return (property, definition);
            }
        }
    }
}
