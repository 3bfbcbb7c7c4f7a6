/*
 * Wraps the CMS content type repository so that content types reach graph synchronization only
 * after exclusion rules are applied. Every lookup and List pass their results through Filter.
 * Filter drops a type whose name is reserved, logging a warning and recording a skipped warning on
 * the current sync job if there is one. It also drops a type whose model type the convention store
 * excludes. List, and the int overload when asked, also drop hidden system types and types whose
 * source is "graph" or the global contract key. Property definitions are cached per content type
 * instance in a weak table.
 */
using System.Runtime.CompilerServices;

using EPiServer.DataAbstraction;

using Microsoft.Extensions.Logging;

using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Conventions;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;

using static Dalnonix.Graph.Cms.ContentTypes.Models.PropertyTypes;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal class MappedContentTypeRepository
{
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IGraphSynchronizationContextAccessor _contextAccessor;
    private readonly GraphConventionStore _conventionStore;
    private readonly ILogger<MappedContentTypeRepository> _logger;
    /// <summary>
    /// Keyed by ContentType instance, so a cached lookup lives only as long as that instance, and
    /// another instance of the same type builds its own lookup.
    /// </summary>
    private readonly ConditionalWeakTable<ContentType, IReadOnlyDictionary<string, PropertyDefinition>> _propertyDefinitionsLookup = new();

    public MappedContentTypeRepository(IContentTypeRepository contentTypeRepository, IGraphSynchronizationContextAccessor contextAccessor
        , GraphConventionStore conventionStore, ILogger<MappedContentTypeRepository> logger)
    {
        _contentTypeRepository = contentTypeRepository;
        _contextAccessor = contextAccessor;
        _conventionStore = conventionStore;
        _logger = logger;
    }

    /// <summary>
    /// Only this overload applies IncludeContentType, and only when filterSystemTypes is true; the
    /// Guid and name overloads apply just Filter.
    /// </summary>
    public ContentType? Get(int contentTypeId, bool filterSystemTypes = false)
    {
        var contentType = _contentTypeRepository.Load(contentTypeId);
        if (filterSystemTypes && contentType is not null && !IncludeContentType(contentType))
        {
            return null;
        }

        return contentType is not null ? Filter(contentType) : null;
    }

    public ContentType? Get(Guid contentTypeId)
    {
        var contentType = _contentTypeRepository.Load(contentTypeId);

        return contentType is not null ? Filter(contentType) : null;
    }

    public ContentType? Get(string contentTypeName)
    {
        var contentType = _contentTypeRepository.Load(contentTypeName);

        return contentType is not null ? Filter(contentType) : null;
    }

    public IEnumerable<ContentType> List()
    {
        var contentTypes = _contentTypeRepository.List().Where(IncludeContentType);
        // The included types are copied into a list, but Select stays lazy, so Filter and its
        // logging and job warnings run again each time the result is enumerated.
        return new List<ContentType>(contentTypes).Select(Filter).OfType<ContentType>();
    }

    public IReadOnlyDictionary<string, PropertyDefinition> PropertyDefinitionsLookup(ContentType contentType)
        => _propertyDefinitionsLookup.GetValue(contentType, c => CreatePropertyDefinitionLookup(c));

    /// <summary>
    /// A null Source passes both source checks, since Equals with a null argument returns false.
    /// </summary>
    private static bool IncludeContentType(ContentType c)
        => !SystemContentTypes.Hidden.Contains(c.GUID) && 
           !"graph".Equals(c.Source, StringComparison.OrdinalIgnoreCase) && 
           !GlobalContractKeys.GlobalContractSourceKey.Equals(c.Source, StringComparison.OrdinalIgnoreCase);

    private ContentType? Filter(ContentType c)
    {
        if (ReservedPropertyTypes.Contains(c.Name))
        {
            _logger.ReservedName(c.Name);
            // Null-conditional: with no current synchronization job only the log entry is written.
            _contextAccessor.JobContext()?.AddContentTypeWarning(c, GraphSynchronizationErrorType.Skipped, "Reserved name");
            return null;
        }

        // Types with no model type skip the convention check and are kept.
        if (c.ModelType is not null && _conventionStore.ShouldExcludeContentType(c.ModelType))
        {
            return null;
        }

        return c;
    }


    private static Dictionary<string, PropertyDefinition> CreatePropertyDefinitionLookup(ContentType contentType)
    {
        var dict = new Dictionary<string, PropertyDefinition>(contentType.PropertyDefinitions.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var definition in contentType.PropertyDefinitions)
        {
            // TryAdd keeps the first definition when names differ only by case, e.g. "Title" then
            // "title" leaves "Title".
            dict.TryAdd(definition.Name, definition);
        }

        return dict;
    }
}

internal static partial class MappedContentTypeRepositoryExtensions
{
    /// <summary>
    /// The logging method body is source-generated from this attribute; contentTypeKey receives the
    /// content type name.
    /// </summary>
    [LoggerMessage(LogLevel.Warning, Message = "ContentType '{contentTypeKey}' is not synchronized due to that the name is reserved.")]
    public static partial void ReservedName(this ILogger<MappedContentTypeRepository> logger, string contentTypeKey);
}
