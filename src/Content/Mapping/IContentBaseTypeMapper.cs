/*
 * Internal contract that first checks whether a CMS content base type is supported, then
 * asynchronously writes that base type's mapped properties into indexed content.
 */
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Content.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal interface IContentBaseTypeMapper
{
    bool IsBaseTypeSupported(ContentTypeBase baseType);

    Task MapBaseTypePropertiesAsync(ContentMappingContext mappingContext, IndexedContent indexedContent, CancellationToken cancellationToken);
}
