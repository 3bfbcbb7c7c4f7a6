/*
 * Runs the base-type stage of mapping for one content item, keyed by its content type base. First,
 * every registered IContentBaseTypeMapper that accepts the base is awaited in registration order,
 * and each writes into the same IndexedContent. Then a provider chain is resolved for the base.
 * Its providers build further content through one shared ContentBuilder, seeded with the schemas
 * that match the indexed content's metadata types.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata
{
    internal class ContentBaseTypeMapper
    {
        private readonly ContentTypeBaseSchemaResolver _contentTypeBaseSchemaResolver;
        private readonly ContentSchemaRepository _contentSchemaRepository;

        private readonly IContentBaseTypeMapper[] _contentBaseTypeMappers;

        public ContentBaseTypeMapper(
            IEnumerable<IContentBaseTypeMapper> contentBaseTypeMappers,
            ContentTypeBaseSchemaResolver contentTypeBaseSchemaResolver,
            ContentSchemaRepository contentSchemaRepository)
        {
            _contentTypeBaseSchemaResolver = contentTypeBaseSchemaResolver;
            _contentSchemaRepository = contentSchemaRepository;

            // Materialized once, so the injected sequence is enumerated only at construction and
            // the order stays fixed.
            _contentBaseTypeMappers = contentBaseTypeMappers.ToArray();
        }

        public async Task MapBaseTypePropertiesAsync(ContentMappingContext mappingContext, IndexedContent indexedContent, CancellationToken cancellationToken)
        {
            // Several mappers may match one base. For example, when registered, a Media item
            // passes through ContentUrlMapper, ContentMediaBaseTypeMapper, AssetMapper and
            // ChangesetMapper. Each is awaited before the next, so none write concurrently.
            foreach (IContentBaseTypeMapper contentBaseTypeMapper in _contentBaseTypeMappers.Where(m => m.IsBaseTypeSupported(mappingContext.ContentType.Base)))
            {
                await contentBaseTypeMapper.MapBaseTypePropertiesAsync(mappingContext, indexedContent, cancellationToken);
            }

            IReadOnlyList<IContentTypeBaseProvider> baseProviderChain = _contentTypeBaseSchemaResolver.ResolveProviderChain(mappingContext.ContentType.Base);

            // An empty chain skips the schema lookup and the builder entirely.
            if (baseProviderChain.Count > 0)
            {
                IEnumerable<ContentSchema> schemas = _contentSchemaRepository.List(ContentSchemaFilter.Create(indexedContent.Metadata.Types));
                ContentBuilder builder = new ContentBuilder(_contentSchemaRepository, indexedContent, schemas);

                // Providers run in chain order and all add to the same builder.
                foreach (IContentTypeBaseProvider baseProvider in baseProviderChain)
                {
                    await baseProvider.BuildContentAsync(builder, mappingContext, cancellationToken);
                }
            }
        }
    }
}
