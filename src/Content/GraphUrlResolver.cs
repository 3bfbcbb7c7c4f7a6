using System;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content;

internal class GraphUrlResolver
{
    private const string Id = "Id";

    private IContentLoader _contentLoader;
    private IContentTypeRepository _contentTypeRepository;
    private IContentSourceRegistry _contentSourceRegistry;

    public GraphUrlResolver(IContentLoader contentLoader, IContentTypeRepository contentTypeRepository, IContentSourceRegistry contentSourceRegistry)
    {
        _contentLoader = contentLoader;
        _contentTypeRepository = contentTypeRepository;
        _contentSourceRegistry = contentSourceRegistry;
    }

    public ValueTask<Uri> ResolveAsync(Guid entityId)
    {
        // Loads the master-language version; when no item is found, the returned task holds a null
        // Uri.
        if (!_contentLoader.TryGet<IContent>(entityId, new LoaderOptions { LanguageLoaderOption.MasterLanguage() }, out var content))
        {
            return new ValueTask<Uri>(default(Uri)!);
        }

        return ResolveAsync(content);
    }

    public ValueTask<Uri> ResolveAsync(IContent content)
    {
        var contentType = _contentTypeRepository.Load(content.ContentTypeID);
        // Only types with a Source whose provider has a registered source model take the external
        // form. Everything else falls through to the cms URI.
        if (!string.IsNullOrEmpty(contentType.Source))
        {
            var source = _contentSourceRegistry.GetModel(content.ContentLink.ProviderName);
            if (source != null)
            {
                // Resolve the external id if possible, otherwise fall back to the content key.
                var resolvedId = ResolveExternalId(source, content) ?? content.Key();
                return new ValueTask<Uri>(
                    new Uri($"graph://{source.SourceKey}/{source.SourceType}/{resolvedId}"));
            }
        }

        return new ValueTask<Uri>(new Uri($"graph://{Models.UriScheme.Cms}/{contentType.Name}/{content.Key()}"));
    }

    private string? ResolveExternalId(ContentSourceModel? contentSourceModel, IContent content)
    {
        // Returns null when the source has no Id mapping, the mapped property is absent, or its
        // value is null, and the caller then uses the key instead.
        if (contentSourceModel != null &&
            contentSourceModel.PropertyMappings.TryGetValue(Id, out var propertyName) &&
            content.TryGetComplexProperty(propertyName, out var property))
        {
            return property.Value?.ToString();
        }

        return null;
    }
}
