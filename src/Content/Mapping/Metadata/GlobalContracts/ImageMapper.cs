/*
 * Builds image metadata, the width and height in pixels, for image content from the media info
 * fetched or added through the MediaInfoStore. As a base-type mapper for the Image base it stores
 * the result under "_imageMetadata"; GlobalContractsMapper also calls CreateAsync directly.
 */
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Models.GlobalContracts;
using Dalnonix.Graph.Cms.Extensions;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata.GlobalContracts
{
    internal class ImageMapper : IContentBaseTypeMapper
    {
        private readonly Media.MediaInfoStore _mediaInfoStore;

        public ImageMapper(Media.MediaInfoStore mediaInfoStore)
        {
            _mediaInfoStore = mediaInfoStore;
        }

        public bool IsBaseTypeSupported(EPiServer.DataAbstraction.ContentTypeBase baseType)
            => baseType == EPiServer.DataAbstraction.ContentTypeBase.Image;

        public async Task MapBaseTypePropertiesAsync(ContentMappingContext mappingContext, IndexedContent indexedContent, CancellationToken cancellationToken)
        {
            var imageMetadata = await CreateAsync(mappingContext, cancellationToken);

            if (imageMetadata is not null)
            {
                indexedContent.Properties.Add("_imageMetadata", imageMetadata);
            }
        }

        internal async Task<ImageMetadata?> CreateAsync(ContentMappingContext mappingContext, CancellationToken cancellationToken)
        {
            if (mappingContext.Content is not EPiServer.Core.IContentMedia media)
            {
                return null;
            }

            // Shares the media info AssetMapper fetched for the same context, if any.
            var mediaInfo = await media.GetOrAddMediaInfoAsync(_mediaInfoStore, mappingContext, cancellationToken);

            return mediaInfo is null ? null : new ImageMetadata { Width = mediaInfo.Width, Height = mediaInfo.Height };
        }
    }
}
