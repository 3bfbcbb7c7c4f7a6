/*
 * Synchronous contract that tests a whole mapping context for support, then writes feature
 * properties into indexed content.
 */
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata
{
    internal interface IContentFeatureMapper
    {
        bool IsFeatureSupported(ContentMappingContext contentMappingContext);

        void MapFeatureProperties(ContentMappingContext mappingContext, IndexedContent indexedContent);
    }
}
