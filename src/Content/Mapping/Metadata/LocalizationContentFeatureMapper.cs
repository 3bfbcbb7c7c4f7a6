/*
 * For ILocalizable content, records the names of every language the content exists in under the
 * mapped "locales" metadata key.
 */
using System.Linq;
using EPiServer.Core;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata
{
    internal class LocalizationContentFeatureMapper : IContentFeatureMapper
    {
        public bool IsFeatureSupported(ContentMappingContext contentMappingContext)
        {
            return contentMappingContext.Content is ILocalizable;
        }

        public void MapFeatureProperties(ContentMappingContext mappingContext, IndexedContent indexedContent)
        {
            IndexedContentProperties contentProperties = indexedContent.Metadata.AdditionalProperties;
            string propertyName = PropertyKeyMapper.MapMetaDataPropertyKey(
                "locales");
            // ContentFeatureMapper checks IsFeatureSupported first, so the cast succeeds on that
            // path. Select is deferred, so the stored value is a lazy sequence of culture names
            // that is evaluated when it is enumerated.
            contentProperties.Add(propertyName, (mappingContext.Content as ILocalizable)?.ExistingLanguages.Select(c => c.Name));
        }
    }
}
