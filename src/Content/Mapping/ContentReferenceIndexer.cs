/*
 * Turns a content reference into an IndexedContentReference holding the key and public URL. It
 * loads the target in its master language. If that content belongs to a type whose source is
 * "graph", it also copies the stored "_id" value and a type name. Expired targets and targets that
 * fail to load give null.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Mapping;

/// <summary>
/// Handles PropertyContentReference values. The second MapToModelAsync overload lets callers map a
/// bare ContentReference directly.
/// </summary>
internal class ContentReferenceIndexer(
    PublicUrlResolver urlResolver,
    IContentRepository contentRepository,
    MappedContentTypeRepository contentTypeRepository,
    ILogger<ContentReferenceIndexer> logger)
    : PropertyMapper<PropertyContentReference, IndexedContentReference?>, ISystemPropertyMapper
{
    private readonly PublicUrlResolver _urlResolver = urlResolver;
    private readonly IContentRepository _contentRepository = contentRepository;
    private readonly MappedContentTypeRepository _contentTypeRepository = contentTypeRepository;
    private readonly ILogger<ContentReferenceIndexer> _logger = logger;

    public override async Task<IndexedContentReference?> MapToModelAsync(PropertyContentReference property, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        // Not all properties implementing PropertyContentReference have a ContentReference value
        if (property.Value is ContentReference contentReference && !ContentReference.IsNullOrEmpty(contentReference))
        {
            // Null and empty references never reach the loader.
            return await MapToModelAsync(contentReference, mappingContext, cancellationToken);
        }

        return null;
    }

    public async Task<IndexedContentReference?> MapToModelAsync(ContentReference contentReference, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        // Loads the master-language version, so the key and graph data do not depend on the
        // language being indexed.
        LoaderOptions loaderOptions = new LoaderOptions();
        loaderOptions.Add<LanguageLoaderOption>(LanguageLoaderOption.MasterLanguage());
        if (_contentRepository.TryGet<IContent>(contentReference, loaderOptions, out IContent content))
        {
            // The URL is resolved before the expiry check, so an expired item still costs one URL
            // resolution.
            IndexedContentReference graphReference = new IndexedContentReference
            {
                Key = content.Key(),
                Url = await _urlResolver.ResolveAsync(contentReference, mappingContext, cancellationToken)
            };
            DateTimeOffset? expired = content.Expired();
            // An expiry exactly equal to now does not count as expired; only a strictly earlier
            // time does.
            if (expired.HasValue && expired < DateTimeOffset.Now)
            {
                return null;
            }

            ContentType contentType = _contentTypeRepository.Get(content.ContentTypeID);
            // If no type is found for ContentTypeID, or the "_id" value is absent, the result
            // keeps only Key and Url.
            if (contentType?.Source == "graph"
                && content.Property.TryGetPropertyValue<string>("_id", out string gphRef))
            {
                graphReference.GraphReference = gphRef;
                // The type name comes from the property being mapped, not from the loaded content.
                // A missing or empty name leaves TypeName unset.
                var itemTypeRef = mappingContext.CurrentProperty.ItemTypeReference;
                if (!string.IsNullOrEmpty(itemTypeRef?.Name))
                {
                    // Only the second element of the returned schema key tuple is used.
                    var isList = mappingContext.CurrentProperty.Kind == PropertyDefinitionKind.List || PropertyMappings.PublicListTypes.Any(t => t.IsAssignableFrom(mappingContext.CurrentProperty.Type.DefinitionType));
                    graphReference.TypeName = PropertySchemas.GetGraphReferenceSchemaKey(itemTypeRef.Name, isList).Item2;
                }
            }

            return graphReference;
        }

        // Load failures for local content return null without logging. Only references served by
        // an external provider are logged.
        if (contentReference.IsExternalProvider)
        {
            _logger.FailedLoadingExternalContent(contentReference, mappingContext.Key);
        }

        return null;
    }
}
