/*
 * Turns a block property into an IndexedComponent by looking up the block's content type. It maps
 * each non-null, non-metadata property through the converter that the mapping context resolves for
 * that property's definition. The component's type name is the block type name plus "Property",
 * and DefaultValueMapper then checks the required properties. A value that is not content data, or
 * whose type is not found, yields null.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;

using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes;

using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class BlockIndexer : PropertyIndexer<PropertyBlock, IndexedComponent>
{
    private readonly MappedContentTypeRepository _contentTypeRepository;
    private readonly DefaultValueMapper _defaultValueMapper;

    public BlockIndexer(MappedContentTypeRepository contentTypeRepository, DefaultValueMapper defaultValueMapper)
    {
        _contentTypeRepository = contentTypeRepository;
        _defaultValueMapper = defaultValueMapper;
    }

    public override async Task<IndexedComponent> ToPublicAsync(PropertyBlock property, PropertyMappingContext mappingContext)
    {
        if (property.Value is IContentData content)
        {
            // When no type is found for the block's ContentTypeID, the method skips all mapping
            // and returns null.
            var blockType = _contentTypeRepository.Get(content.ContentTypeID, validateDeleted: false);

            if (blockType is not null)
            {
                var blockComponent = new IndexedComponent
                {
                    TypeName = $"{blockType.Name}Property"
                };

                foreach (var blockProperty in content.Property.Where(p => !p.IsNull && !p.IsMetaData))
                {
                    // Names are matched case-insensitively; a property with no definition, or one
                    // defined as a system property, is skipped.
                    var pd = blockType.PropertyDefinitions.FirstOrDefault(pd => pd.Name.Equals(blockProperty.Name, StringComparison.OrdinalIgnoreCase));

                    if (pd is not null && !pd.IsSystemProperty)
                    {
                        var converter = mappingContext.PropertyValueMapper.Resolve(pd);
                        var key = PropertyKeyMapper.MapToIndexingFormat(pd);
                        // The nested context extends the key path, so key "teaser" and property
                        // "Heading" give "teaser.Heading", and it sets CurrentProperty so nested
                        // converters see this property's definition.
                        blockComponent.Properties.Add(key, await converter.ToPublicAsync(property: blockProperty, mappingContext with { Key = $"{mappingContext.Key}.{blockProperty.Name}", CurrentProperty = pd }));
                    }
                }

                // Runs after all present values are mapped, so it sees the final property set,
                // including the gaps left by skipped null properties.
                _defaultValueMapper.EnsureRequiredProperties(blockType, blockComponent.Properties);
                return blockComponent;
            }
        }

        return null;
    }
}
