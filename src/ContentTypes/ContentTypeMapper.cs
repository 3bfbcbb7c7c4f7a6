/*
 * Builds the ContentTypesModel that is sent for indexing. Schemas come from
 * ContentSchemaRepository through a filter, and IIndexingEvaluator decides which of them join the
 * model. Property types and then content types are sorted by dependency. A full mapping also
 * carries site languages and links, while a filtered mapping carries only the schemas. Null is
 * returned when indexing is disabled or when no content type passes.
 */
using EPiServer.Sorting.Internal;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.ContentTypes.Links;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Evaluations;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal class ContentTypeMapper
{
    private readonly ContentSchemaRepository _contentSchemaRepository;
    private readonly IIndexingEvaluator _indexingEvaluator;
    private readonly LanguageBranchProvider _languageBranchProvider;
    private readonly GraphLinkResolver _graphLinkResolver;
    private readonly GraphCmsOptions _options;

    /// <summary>
    /// Creates instance of content type mapper.
    /// </summary>
    /// <param name="contentSchemaRepository">The content schema repository.</param>
    /// <param name="indexingEvaluator">The evaluator that will determine if a property/content schema should be indexed.</param>
    /// <param name="languageBranchProvider">The service that provides supported languages.</param>
    /// <param name="graphLinkResolver">The service that provides link instructions for routing purposes.</param>
    /// <param name="options">Graph CMS options.</param>
    public ContentTypeMapper(
        ContentSchemaRepository contentSchemaRepository,
        IIndexingEvaluator indexingEvaluator,
        LanguageBranchProvider languageBranchProvider,
        GraphLinkResolver graphLinkResolver,
        IOptions<GraphCmsOptions> options)
    {
        _contentSchemaRepository = contentSchemaRepository;
        _indexingEvaluator = indexingEvaluator;
        _languageBranchProvider = languageBranchProvider;
        _graphLinkResolver = graphLinkResolver;
        // Options are read once here, and every Map call tests IndexingEnabled on this captured
        // value.
        _options = options.Value;
    }

    /// <summary>
    /// Maps all configured content types to the Data Transfer Object.
    /// </summary>
    /// <returns>The Data Transfer Object that contains content types information.</returns>
    public ContentTypesModel MapAllToModel() => Map(ContentTypeFilter.NoFilter);

    /// <summary>
    /// Maps the provided content types to the Data Transfer Object.
    /// <paramref name="contentTypes">Content types that need to be mapped to DTO. </paramref>
    /// </summary>
    /// <returns>The Data Transfer Object that contains content types information.</returns>
    /// <remarks>
    /// The DTO will contain content types and property types that directly correspond to the provided content types.
    /// Any other content types that are dependents for property types are ignored.
    /// This is to be used in scenarios where an application wants to index only a small number of content types instead of all.
    /// </remarks>
    public ContentTypesModel MapToModel(IEnumerable<string> contentTypes) => Map(ContentTypeFilter.Create(contentTypes));

    /// <summary>
    /// Shared by MapAllToModel and MapToModel, which differ only in the filter they pass.
    /// </summary>
    private ContentTypesModel Map(ContentTypeFilter contentTypeFilter)
    {
        if (!_options.IndexingEnabled)
        {
            // Callers must handle null, because there is nothing to send when indexing is off.
            return null;
        }

        // Any filter other than the NoFilter sentinel means a partial update.
        var doFilter = contentTypeFilter != ContentTypeFilter.NoFilter;
        // A filtered model leaves Languages and Links unset, so a partial update sends only the
        // selected schemas.
        var model = doFilter ?
            new ContentTypesModel()
            :
            new ContentTypesModel
            {
                Languages = _languageBranchProvider.GetLanguageBranches().ToArray(),
                Links = _graphLinkResolver.GetLinks()
            };

        // The repository applies the filter, and schemas outside it are never returned.
        foreach (var contentSchema in _contentSchemaRepository.List(contentTypeFilter))
        {
            // A schema the evaluator rejects is dropped silently and adds nothing to the model.
            if (_indexingEvaluator.ShouldIndexContentSchema(contentSchema))
            {
                model.AddSchema(contentSchema);
            }
        }

        // Null or empty ContentTypes yields null even if property types were collected, so a
        // property-only result is never returned.
        if (model.ContentTypes == null || model.ContentTypes.Count == 0)
        {
            return null;
        }

        // Sort property type definitions by dependency
        model.PropertyTypes = (model.PropertyTypes ?? [])
            .Select(p => new SortableContentSchema(p, model.ContentTypes))
            .Sort(false).Select(s => s.Schema)
            .ToList();

        // Sort content type definitions by dependency
        // Dalnonix CMS dependency sorting is not deterministic.
        // Reducing dependency order conflicts by preserving
        // the property order determined in previous sorting step where possible.
        model.ContentTypes = model.ContentTypes
            .Select(p => new SortableContentSchema(p, model.PropertyTypes ?? []))
            .Sort(false).Select(s => s.Schema)
            .ToList();

        // The returned model has both lists in dependency order, with property types ahead of the
        // content types that use them.
        return model;
    }
}
