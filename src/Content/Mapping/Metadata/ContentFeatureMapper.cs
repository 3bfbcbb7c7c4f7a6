/*
 * Applies every registered IContentFeatureMapper that reports support for the given context, and
 * each adds its own properties to the same indexed content. The injected sequence is enumerated
 * anew on each call, in its own order, and the mappers run synchronously.
 */
using System.Collections.Generic;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata
{
    internal class ContentFeatureMapper
    {
        private readonly IEnumerable<IContentFeatureMapper> _contentFeatureMappers;

        public ContentFeatureMapper(IEnumerable<IContentFeatureMapper> contentFeatureMappers)
        {
            _contentFeatureMappers = contentFeatureMappers;
        }

        public void MapFeatureProperties(ContentMappingContext context, IndexedContent indexedContent)
        {
            foreach (IContentFeatureMapper mapper in _contentFeatureMappers)
            {
                if (mapper.IsFeatureSupported(context))
                {
                    mapper.MapFeatureProperties(context, indexedContent);
                }
            }
        }
    }
}
