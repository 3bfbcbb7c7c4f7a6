/*
 * Converts a page-type property, which stores a numeric type id, into the name of the matching
 * mapped content type.
 */
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web;
using Dalnonix.Graph.Cms.ContentTypes;

namespace Dalnonix.Graph.Cms.Content.Mapping;

class PageTypeIndexer : PropertyIndexer<PropertyPageType, string?>
{
    private readonly MappedContentTypeRepository _contentTypeRepository;

    public PageTypeIndexer(MappedContentTypeRepository contentTypeRepository)
    {
        _contentTypeRepository = contentTypeRepository;
    }

    public override Task<string?> ToPublicAsync(PropertyPageType property, PropertyMappingContext mappingContext)
    {
        if (property.Value is int pageTypeId)
        {
            // If the repository returns no type for the id, the result is null rather than an
            // error.
            return Task.FromResult(_contentTypeRepository.Get(pageTypeId, false)?.Name);
        }

        // Values that are not integers, including null, also give null.
        return Task.FromResult<string?>(null);
    }
}
