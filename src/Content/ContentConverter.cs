/*
 * Turns one loaded content item into the document sent to the graph service: loads its content
 * type, maps the item through ContentMapper (in the fallback language when one is given) and adds
 * the text extracted from a media file to the metadata. A content type that is not mapped (unknown,
 * reserved or excluded by convention) gives null, and the item is skipped.
 */
using EPiServer.Core;
using Dalnonix.Graph.Cms.Content.Mapping;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Content;

internal class ContentConverter
{
    private readonly MappedContentTypeRepository _contentTypeRepository;
    private readonly ContentMapper _contentMapper;

    public ContentConverter(MappedContentTypeRepository contentTypeRepository, ContentMapper contentMapper)
    {
        _contentTypeRepository = contentTypeRepository;
        _contentMapper = contentMapper;
    }

    public async Task<IndexedContent?> ConvertAsync(IContent content, string? fallbackForLanguage, string? extractedText, CancellationToken cancellationToken)
    {
        var contentType = _contentTypeRepository.Get(content.ContentTypeID);
        if (contentType is null)
        {
            return null;
        }

        var document = await _contentMapper.MapAsync(new ContentMappingContext(contentType, content, fallbackForLanguage), cancellationToken);

        if (!string.IsNullOrEmpty(extractedText))
        {
            document.Metadata.AdditionalProperties[PropertyKeyMapper.MapMetaDataPropertyKey(MetadataPropertyKeys.ExtractedData)] = extractedText;
        }

        return document;
    }
}
