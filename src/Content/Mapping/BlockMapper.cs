/*
 * Maps a block property into an IndexedComponent whose property dictionary is filled one entry at
 * a time. For each property that CustomPropertyFilter returns, it resolves a mapper from the
 * context and maps the value with a context whose Key extends the parent's path. It then stores
 * the result under the property's indexing key. Computed convention fields are added next, and
 * EnsureRequiredProperties runs last on the filled dictionary.
 */
using System.Threading;
using System.Threading.Tasks;
using EPiServer.SpecializedProperties;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.Conventions;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class BlockMapper: PropertyMapper<PropertyBlock, IndexedComponent>, ISystemPropertyMapper
{
    private readonly MappedContentTypeRepository _contentTypeRepository;
    private readonly ConventionComputedFieldMapper _conventionComputedFieldMapper;
    private readonly DefaultValueMapper _defaultValueMapper;
    private readonly CustomPropertyFilter _propertyFilter;

    public BlockMapper(MappedContentTypeRepository contentTypeRepository, ConventionComputedFieldMapper conventionComputedFieldMapper, DefaultValueMapper defaultValueMapper, CustomPropertyFilter propertyFilter)
    {
        _contentTypeRepository = contentTypeRepository;
        _conventionComputedFieldMapper = conventionComputedFieldMapper;
        _defaultValueMapper = defaultValueMapper;
        _propertyFilter = propertyFilter;
    }

    public override async Task<IndexedComponent> MapToModelAsync(PropertyBlock propertyData, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        // Returns null when the value is not content data or its content type is not in the mapped
        // repository.
        if (propertyData.Value is EPiServer.Core.IContentData contentData)
        {
            var contentType = _contentTypeRepository.Get(contentData.ContentTypeID);
            if (contentType is not null)
            {
                // TypeName is the content type name with a Property suffix; for example, a type
                // named Hero gives HeroProperty.
                var block = new IndexedComponent
                {
                    TypeName = $"{contentType.Name}Property",
                };

                foreach ((var blockPropertyData, var blockPropertyDefinition) in _propertyFilter.GetProperties(contentData, contentType))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var blockPropertyMapper = mappingContext.PropertyValueMapper.Resolve(blockPropertyDefinition);
                    var key = PropertyKeyMapper.MapToIndexingFormat(blockPropertyDefinition, false);

                    // Key grows as a dotted path; for example, parent key Main with property Title
                    // gives Main.Title. CurrentProperty switches to the nested definition so the
                    // resolved mapper sees its own property.
                    var model = await blockPropertyMapper.MapToModelAsync(blockPropertyData, mappingContext with
                    {
                        Key =  $"{mappingContext.Key}.{blockPropertyData.Name}",
                        CurrentProperty = blockPropertyDefinition,
                    }, cancellationToken);
                    block.Properties.Add(key, model);
                }

                await _conventionComputedFieldMapper.MapComputedFieldsAsync(contentData, contentType, mappingContext.CurrentContent, mappingContext.Language, block.Properties, cancellationToken);
                _defaultValueMapper.EnsureRequiredProperties(contentType, block.Properties);

                return block;
            }
        }
        return null!;
    }
}
