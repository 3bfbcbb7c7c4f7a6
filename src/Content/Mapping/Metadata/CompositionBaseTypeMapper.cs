/*
 * Turns Visual Builder experience and section content into a layout tree and stores it under
 * "composition" in the indexed content's properties. The composition mapper first turns the
 * content into a composition node. The layout converter then walks that node, using a property
 * mapping context built from the content and the shared property value mapper. Content of any
 * other runtime type adds nothing.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.VisualBuilder;
using EPiServer.VisualBuilder.Compositions;
using Dalnonix.Graph.Cms.Content.Mapping.Metadata;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Models.Experiences;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata
{
    internal class CompositionBaseTypeMapper : IContentBaseTypeMapper
    {
        private readonly ICompositionMapper _compositionMapper;
        private readonly PropertyValueMapper _propertyValueMapper;
        private readonly LayoutConverter _layoutConverter;

        public CompositionBaseTypeMapper(LayoutConverter layoutConverter, ICompositionMapper compositionMapper, PropertyValueMapper propertyValueMapper)
        {
            _compositionMapper = compositionMapper;
            _propertyValueMapper = propertyValueMapper;
            _layoutConverter = layoutConverter;
        }

        /// <summary>
        /// ContentBaseTypeMapper calls MapBaseTypePropertiesAsync only for bases accepted here.
        /// </summary>
        public bool IsBaseTypeSupported(ContentTypeBase baseType)
        {
            return baseType == VisualBuilderContentTypeBase.Experience ||
                    baseType == VisualBuilderContentTypeBase.Section;
        }

        public async Task MapBaseTypePropertiesAsync(ContentMappingContext mappingContext, IndexedContent indexedContent, CancellationToken cancellationToken)
        {
            // The base check does not fix the runtime type, so content that is neither
            // ExperienceData nor SectionData falls to null and is skipped below.
            CompositionNode composition = mappingContext.Content switch
            {
                ExperienceData experienceData => _compositionMapper.ToComposition(experienceData),
                SectionData sectionData => _compositionMapper.ToSectionComposition(sectionData),
                _ => null
            };

            if (composition is not null)
            {
                // The language is FallbackForLanguage when set, otherwise the content's own
                // language. A new blank PropertyDefinition and a fresh empty reference stack are
                // passed in, because the composition is not tied to one property.
                PropertyMappingContext propertyMappingContext =
                    new (mappingContext.Content.Key(), mappingContext.FallbackForLanguage ?? mappingContext.Content.Language(), new PropertyDefinition(), mappingContext.Content, new Stack<ContentReference>(), _propertyValueMapper);
                LayoutNode layoutNode = await _layoutConverter.ConvertAsync(composition, propertyMappingContext, true, cancellationToken);

                // Stored through the indexer rather than with Add as most other mappers do.
                indexedContent.Properties["composition"] = layoutNode;
            }
        }
    }
}
