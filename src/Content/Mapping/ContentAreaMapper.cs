/*
 * Maps a content area property to a list of indexed components by passing each item, in order, to
 * ContentAreaItemMapper and keeping the non-null results. Every item gets a copy of the mapping
 * context with an indexed key and instance metadata turned on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.SpecializedProperties;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping
{
    internal class ContentAreaMapper : PropertyMapper<PropertyContentArea, IEnumerable<IndexedComponent>>, ISystemPropertyMapper
    {
        private ContentAreaItemMapper _contentAreaItemMapper;

        public ContentAreaMapper(ContentAreaItemMapper contentAreaItemMapper)
        {
            _contentAreaItemMapper = contentAreaItemMapper;
        }

        public override async Task<IEnumerable<IndexedComponent>> MapToModelAsync(PropertyContentArea propertyData,
            PropertyMappingContext mappingContext, CancellationToken cancellationToken)
        {
            // A value that is not a ContentArea, including null, yields null, while an area with
            // no items yields an empty list.
            if (propertyData.Value is not ContentArea contentArea)
            {
                return null;
            }

            var content = new List<IndexedComponent>();

            for (var index = 0; index < contentArea.Items.Count; ++index)
            {
                // Cancellation is checked before each item, so a cancel stops the loop between
                // awaited item mappings.
                cancellationToken.ThrowIfCancellationRequested();
                // The record 'with' copy leaves the caller's context unchanged; a key of
                // "MainArea" becomes "MainArea[0]", "MainArea[1]" and so on.
                var model = await _contentAreaItemMapper.MapToModelAsync(new PropertyContentAreaItem(contentArea.Items[index]),
                    mappingContext with { Key = $"{mappingContext.Key}[{index}]", IncludeInstanceMetadata = true },
                    cancellationToken);
                // Dropped items leave gaps in the keys: if item 1 maps to null, the output holds
                // the items keyed [0] and [2].
                if (model != null)
                    content.Add(model);
            }

            return content;
        }
    }
}
