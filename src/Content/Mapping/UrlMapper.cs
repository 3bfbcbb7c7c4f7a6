/*
 * Turns a URL property into an indexed URL by passing the property's text to PublicUrlResolver
 * together with the mapping context.
 */
using EPiServer;
using EPiServer.SpecializedProperties;

using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping;

/// <summary>
/// Maps property values of type <see cref="PropertyUrl"/> to <see cref="IndexedContentUrl"/> values.
/// </summary>
internal class UrlMapper : PropertyMapper<PropertyUrl, IndexedContentUrl>, ISystemPropertyMapper
{
    private readonly PublicUrlResolver _urlResolver;

    public UrlMapper(PublicUrlResolver urlResolver)
    {
        _urlResolver = urlResolver;
    }

    /// <inheritdoc />
    public override async Task<IndexedContentUrl?> MapToModelAsync(PropertyUrl propertyData,
        PropertyMappingContext mappingContext,
        CancellationToken cancellationToken)
    {
        // Values that are not a Url, including null, give a null result and make no resolver call.
        var propValue = propertyData.Value as Url;

        if (propValue != null)
        {
            // The resolver receives the Url's string form, not the Url object.
            return await _urlResolver.ResolveAsync(propValue.ToString(), mappingContext, cancellationToken);
        }

        return null;
    }
}
