/*
 * Adds media details for media, image and video content. It always adds the MIME type. When the
 * media has a thumbnail, it also adds a thumbnail URL built from the item's resolved public URL.
 * Both values go into the metadata's additional properties, under keys produced by
 * PropertyKeyMapper.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata
{
    internal class ContentMediaBaseTypeMapper : IContentBaseTypeMapper
    {
        private readonly PublicUrlResolver _publicUrlResolver;

        public ContentMediaBaseTypeMapper(PublicUrlResolver publicUrlResolver)
        {
            _publicUrlResolver = publicUrlResolver;
        }

        public bool IsBaseTypeSupported(ContentTypeBase baseType)
        {
            return baseType == ContentTypeBase.Media ||
                    baseType == ContentTypeBase.Image ||
                    baseType == ContentTypeBase.Video;
        }

        public async Task MapBaseTypePropertiesAsync(ContentMappingContext mappingContext, IndexedContent indexedContent, CancellationToken cancellationToken)
        {
            // A matching base does not guarantee IContentMedia, and other content is left
            // untouched.
            if (mappingContext.Content is IContentMedia mediaContent)
            {
                indexedContent.Metadata.AdditionalProperties.Add(PropertyKeyMapper.MapMetaDataPropertyKey("mimeType"), mediaContent.MimeType);

                // The public URL is resolved only when a thumbnail exists. The thumbnail's data
                // itself is never read.
                if (mediaContent.Thumbnail is not null)
                {
                    IndexedContentUrl indexedContentUrl = await _publicUrlResolver.ResolveAsync(mappingContext.Content.ContentLink, mappingContext, cancellationToken);
                    // For example, a default URL "/globalassets/a.png" gives
                    // "/globalassets/a.png/thumbnail". A null Default gives just "/thumbnail"
                    // under string concatenation.
                    string thumbnailUrl = indexedContentUrl.Default + "/thumbnail";

                    indexedContent.Metadata.AdditionalProperties.Add(PropertyKeyMapper.MapMetaDataPropertyKey("thumbnail"), thumbnailUrl);
                }
            }
        }
    }
}
