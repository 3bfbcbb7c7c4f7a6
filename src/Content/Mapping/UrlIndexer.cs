/*
 * Resolves a URL property to its public indexed form through the shared URL resolver, using the
 * current mapping context.
 */
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping;

class UrlIndexer : PropertyIndexer<PropertyUrl, IndexedContentUrl?>
{
    private readonly PublicUrlResolver _urlResolver;

    public UrlIndexer(PublicUrlResolver urlResolver)
    {
        _urlResolver = urlResolver;
    }

    public override async Task<IndexedContentUrl?> ToPublicAsync(PropertyUrl property, PropertyMappingContext mappingContext)
    {
        if (property.Value is EPiServer.Url url)
        {
            // The URL is passed on as a string, and the resolver's result, which may be null, is
            // returned unchanged.
            return await _urlResolver.ResolveAsync(url.ToString(), mappingContext);
        }

        // A value that is not a URL, including null, gives null.
        return null;
    }
}
