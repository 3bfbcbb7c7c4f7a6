/*
 * Attaches metadata objects to an indexed component's Properties under fixed underscore keys. For
 * shared content, one mapping context is built from the item's content type and handed to the
 * item, asset and image mappers. Each mapper runs only when the component's Metadata.Types lists
 * that contract's type name. For non-shared components, item metadata is built directly from the
 * component name, the item's last change and the component type. Nothing is added when the item,
 * the component or its metadata is null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using EPiServer.Core;
using EPiServer.DataAbstraction;

using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Models.GlobalContracts;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata.GlobalContracts
{
    internal class MetadataCreator
    {
        private FallbackAwareContentItemLoader _contentLoader;
        private IContentTypeRepository _contentTypeRepository;
        private ItemMapper _itemMapper;
        private AssetMapper _assetMapper;
        private ImageMapper _imageMapper;

        public MetadataCreator(
            FallbackAwareContentItemLoader contentLoader,
            IContentTypeRepository contentTypeRepository,
            ItemMapper itemMapper,
            AssetMapper assetMapper,
            ImageMapper imageMapper)
        {
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
            _itemMapper = itemMapper;
            _assetMapper = assetMapper;
            _imageMapper = imageMapper;
        }

        public async Task CreateAsync(bool shared,
            IContent contentItem,
            IContentData contentComponent,
            string? componentName,
            IndexedComponent indexedComponent,
            CancellationToken cancellationToken)
        {
            // This check comes before any repository or loader calls, so null input costs no
            // lookups and leaves Properties unchanged.
            if (contentItem == null || indexedComponent == null || indexedComponent.Metadata == null)
            {
                return;
            }

            if (shared)
            {
                // The shared branch adds metadata only when the loader reports success for the
                // item's link and language; otherwise the component gets nothing.
                if (_contentLoader.TryGetContent(contentItem.ContentLink, contentItem.Language(), false, out IContent commonDraft))
                {
                    ContentType contentType = _contentTypeRepository.Load(contentItem.ContentTypeID);
                    // All three mappers receive this one context, built from the item's own
                    // content type rather than the component's.
                    ContentMappingContext context = new(contentType, contentItem, null);

                    // The three checks are independent, so a component whose Types lists both the
                    // asset and image contracts receives both entries.
                    if (indexedComponent.Metadata.Types.Contains(GlobalContractKeys.Item.TypeName))
                    {
                        ItemMetadata metadata = _itemMapper.Create(context);

                        // A mapper may return null, and in that case no key is added at all.
                        if (metadata != null)
                        {
                            indexedComponent.Properties.Add("_itemMetadata", metadata);
                        }
                    }

                    if (indexedComponent.Metadata.Types.Contains(GlobalContractKeys.AssetItem.TypeName))
                    {
                        AssetMetadata metadata = await _assetMapper.CreateAsync(context, cancellationToken);

                        if (metadata != null)
                        {
                            indexedComponent.Properties.Add("_assetMetadata", metadata);
                        }
                    }

                    if (indexedComponent.Metadata.Types.Contains(GlobalContractKeys.ImageItem.TypeName))
                    {
                        var metadata = await _imageMapper.CreateAsync(context, cancellationToken);

                        if (metadata != null)
                        {
                            indexedComponent.Properties.Add("_imageMetadata", metadata);
                        }
                    }
                }
            }
            else
            {
                // For example, componentName "Hero" gives DisplayName "Hero". A null or empty name
                // falls back to the component's content type name, or to null if the repository
                // finds no type. Type comes from the indexed component's TypeName.
                ItemMetadata metadata = new()
                {
                    DisplayName = !string.IsNullOrEmpty(componentName) ? componentName : _contentTypeRepository.Load(contentComponent.ContentTypeID)?.Name ?? null,
                    LastModified = contentItem.LastModified(),
                    Type = indexedComponent.TypeName
                };

                // Unlike the shared branch, this always adds _itemMetadata, whatever
                // Metadata.Types contains.
                indexedComponent.Properties.Add("_itemMetadata", metadata);
            }
        }
    }
}
