/*
 * Builds asset metadata, made up of URL, MIME type, file size and type name, for media content. It
 * is used in two ways. As a base-type mapper it stores the result under "_assetMetadata".
 * GlobalContractsMapper also calls CreateAsync directly. The MIME type and file size are filled
 * only when IndexAssetMetadata is on, and the size comes from media info fetched or added through
 * the MediaInfoStore.
 */
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Models.GlobalContracts;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Extensions;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata.GlobalContracts
{
    internal class AssetMapper : IContentBaseTypeMapper
    {
        private readonly PublicUrlResolver _publicUrlResolver;
        private readonly Media.MediaInfoStore _mediaInfoStore;
        private readonly IOptionsMonitor<GraphCmsOptions> _options;

        public AssetMapper(PublicUrlResolver publicUrlResolver, Media.MediaInfoStore mediaInfoStore, IOptionsMonitor<GraphCmsOptions> options)
        {
            _publicUrlResolver = publicUrlResolver;
            _mediaInfoStore = mediaInfoStore;
            _options = options;
        }

        public bool IsBaseTypeSupported(EPiServer.DataAbstraction.ContentTypeBase baseType)
        {
            return baseType == EPiServer.DataAbstraction.ContentTypeBase.Media ||
                    baseType == EPiServer.DataAbstraction.ContentTypeBase.Video ||
                    baseType == EPiServer.DataAbstraction.ContentTypeBase.Image;
        }

        public async Task MapBaseTypePropertiesAsync(ContentMappingContext mappingContext, IndexedContent indexedContent, CancellationToken cancellationToken)
        {
            var assetItemMetaData = await CreateAsync(mappingContext, cancellationToken);
            // The result is added even when CreateAsync returned null, which happens for content
            // that is not IContentMedia.
            indexedContent.Properties.Add("_assetMetadata", assetItemMetaData);
        }

        internal async Task<AssetMetadata> CreateAsync(ContentMappingContext mappingContext, CancellationToken cancellationToken)
        {
            var content = mappingContext.Content;

            if (content is not EPiServer.Core.IContentMedia media)
            {
                return null;
            }

            // The URL is resolved whatever the option says. A null result leaves Url null through
            // url?.Default.
            var url = await _publicUrlResolver.ResolveAsync(content.ContentLink, mappingContext, cancellationToken);

            // The option is read once, so the MIME type and the size follow the same setting
            // within one call.
            bool indexMetadata = _options.CurrentValue.IndexAssetMetadata;

            // When the option is off, media info is never loaded, so FileSize stays null.
            var mediaInfo = indexMetadata ? await media.GetOrAddMediaInfoAsync(_mediaInfoStore, mappingContext, cancellationToken) : null;

            return new AssetMetadata()
            {
                MimeType = indexMetadata ? Media.MediaBinaryReader.GetMediaMimeType(media) : null,
                FileSize = mediaInfo?.Size,
                Url = url?.Default,
                TypeName = GlobalContractKeys.AssetMetadata.TypeName,
            };
        }
    }
}
