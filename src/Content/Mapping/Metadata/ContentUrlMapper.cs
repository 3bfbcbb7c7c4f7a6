/*
 * Adds the resolved public URL of every content item, whatever its base, to the metadata's
 * additional properties under "url", in the form produced by ToSystemContentUrl.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata
{
    internal class ContentUrlMapper : IContentBaseTypeMapper
    {
        private readonly PublicUrlResolver _publicUrlResolver;

        public ContentUrlMapper(PublicUrlResolver publicUrlResolver)
        {
            _publicUrlResolver = publicUrlResolver;
        }

        public bool IsBaseTypeSupported(ContentTypeBase baseType)
        {
            // Accepting every base means this runs for all content that goes through
            // ContentBaseTypeMapper.
            return true;
        }

        public async Task MapBaseTypePropertiesAsync(ContentMappingContext mappingContext, IndexedContent indexedContent, CancellationToken cancellationToken)
        {
            IndexedContentUrl indexedContentUrl = await _publicUrlResolver.ResolveAsync(
                mappingContext.Content.ContentLink,
                mappingContext,
                cancellationToken);

            // The key is the literal "url" and is not passed through PropertyKeyMapper as the
            // media and locale keys are.
            indexedContent.Metadata.AdditionalProperties.Add("url", indexedContentUrl.ToSystemContentUrl());
        }
    }
}
