/*
 * Fills global-contract metadata on an indexed component from the content behind it.
 * MapInstanceMetadataAsync loads the content type and builds a mapping context. For each contract
 * type named in the component's metadata types (item, asset, image), it asks the matching mapper
 * for a value and adds it only when that value is not null. MapMetadata instead builds item
 * metadata directly from the component's display name and type name and the content's
 * last-modified time, without consulting the types list.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Models.GlobalContracts;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Extensions;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata.GlobalContracts
{
    internal class GlobalContractsMapper
    {
        private readonly IContentTypeRepository _contentTypeRepository;

        private readonly ItemMapper _itemMapper;
        private readonly AssetMapper _assetMapper;
        private readonly ImageMapper _imageMapper;

        public GlobalContractsMapper(
            IContentTypeRepository contentTypeRepository,
            ItemMapper itemMapper,
            AssetMapper assetMapper,
            ImageMapper imageMapper)
        {
            _contentTypeRepository = contentTypeRepository;
            _itemMapper = itemMapper;
            _assetMapper = assetMapper;
            _imageMapper = imageMapper;
        }

        public async Task MapInstanceMetadataAsync(IContent content, IndexedComponent component, CancellationToken cancellationToken)
        {
            // With no metadata there are no types to check, so it returns before loading the
            // content type.
            if (component.Metadata is null)
            {
                return;
            }

            ContentType contentType = _contentTypeRepository.Load(content.ContentTypeID);

            ContentMappingContext context = new ContentMappingContext(
                contentType,
                content,
                null);

            // The three checks are independent, so a component listing both item and asset types
            // receives both.
            if (component.Metadata.Types.Contains(GlobalContractKeys.Item.TypeName))
            {
                var itemMetadata = _itemMapper.Create(context);
                if (itemMetadata != null)
                {
                    component.Properties.Add("_itemMetadata", itemMetadata);
                }
            }

            if (component.Metadata.Types.Contains(GlobalContractKeys.AssetItem.TypeName))
            {
                var assetItemMetaData = await _assetMapper.CreateAsync(context, cancellationToken);
                if (assetItemMetaData != null)
                {
                    // This uses the same key as AssetMapper's base-type path, but a null result is
                    // skipped here instead of being stored.
                    component.Properties.Add("_assetMetadata", assetItemMetaData);
                }
            }

            if (component.Metadata.Types.Contains(GlobalContractKeys.ImageItem.TypeName))
            {
                var imageMetaData = await _imageMapper.CreateAsync(context, cancellationToken);

                if (imageMetaData is not null)
                {
                    component.Properties.Add("_imageMetadata", imageMetaData);
                }
            }
        }

        public void MapMetadata(IContent content, IndexedComponent component)
        {
            // The same early return as in MapInstanceMetadataAsync applies here.
            if (component.Metadata is null)
            {
                return;
            }
            // Item metadata is added whenever metadata exists, whether or not the item type
            // appears in the metadata types.
            var itemMetadata = new ItemMetadata()
            {
                DisplayName = component.Metadata.DisplayName,
                LastModified = content.LastModified(),
                Type = component.TypeName
            };

            component.Properties.Add("_itemMetadata", itemMetadata);
        }
    }
}
