/*
 * Maps a page-type property, whose value is a numeric content type ID, to that type's name as held
 * by the mapped content type repository.
 */
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using Dalnonix.Graph.Cms.ContentTypes;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class PageTypeMapper : PropertyMapper<PropertyPageType, string>, ISystemPropertyMapper
{
    private readonly MappedContentTypeRepository _contentTypeRepository;

    public PageTypeMapper(MappedContentTypeRepository contentTypeRepository)
    {
        _contentTypeRepository = contentTypeRepository;
    }

    public override Task<string> MapToModelAsync(
        PropertyPageType propertyData,
        PropertyMappingContext mappingContext,
        CancellationToken cancellationToken
    )
    {
        if (propertyData.Value is int pageTypeId)
        {
            var pageType = _contentTypeRepository.Get(pageTypeId);
            // An ID the repository does not know gives a null name, just as a value that is not an
            // int does.
            return Task.FromResult(pageType?.Name)!;
        }

        return Task.FromResult<string>(null!);
    }
}
