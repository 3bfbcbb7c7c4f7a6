/*
 * Builds item metadata (key, display name, last-modified time and content type name) for every
 * content item. As a base-type mapper it stores the result under "_itemMetadata";
 * GlobalContractsMapper also calls Create directly for shared items in content areas.
 */
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Models.GlobalContracts;
using Dalnonix.Graph.Cms.Extensions;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata.GlobalContracts
{
    internal class ItemMapper : IContentBaseTypeMapper
    {
        public bool IsBaseTypeSupported(EPiServer.DataAbstraction.ContentTypeBase baseType)
            => true;

        public Task MapBaseTypePropertiesAsync(ContentMappingContext mappingContext, IndexedContent indexedContent, CancellationToken cancellationToken)
        {
            indexedContent.Properties.Add("_itemMetadata", Create(mappingContext));
            return Task.CompletedTask;
        }

        internal ItemMetadata Create(ContentMappingContext mappingContext)
        {
            var content = mappingContext.Content;

            return new ItemMetadata()
            {
                Key = content.Key(),
                DisplayName = content.Name,
                LastModified = content.LastModified(),
                Type = mappingContext.ContentType.Name,
            };
        }
    }
}
