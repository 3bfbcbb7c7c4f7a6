/*
 * Assembles every content schema for the search service in one locked pass and caches the result
 * until the content type master key is evicted. It also records, during that pass, which content
 * types ended up with no fields. The build adds component schemas for blocks and sections, static
 * property type definitions, one schema per content type, resolver and convention schemas, and
 * then typed reference schemas. Every schema then passes through the ordered modifiers, and the
 * set is deduplicated by name. The two List overloads filter the cached set, and only the content
 * type overload reports the recorded omissions to the running synchronization job.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Cache;
using EPiServer.VisualBuilder;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Conventions;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;

namespace Dalnonix.Graph.Cms.ContentTypes;

/// <summary>
/// Holds two pieces of state: the cached schema set, and the omissions found while that set was
/// built. CleanCache resets both together.
/// </summary>
internal class ContentSchemaRepository
{
    private readonly ISynchronizedObjectInstanceCache _cache;
    private const string CacheKey = "EP:ContentSchemas";

    private const string EmptyContentTypeWarning =
        "Has no indexable properties and no computed fields, so it contributes no queryable fields of its own to the schema. Add an indexable property or a computed field.";

    /// <summary>
    /// Serializes rebuilds only; cache hits never take this lock.
    /// </summary>
    private readonly Lock _cacheLock = new();
    /// <summary>
    /// Replaced as a whole list and never mutated afterwards, so readers outside the lock see
    /// either the old list or the new one.
    /// </summary>
    private volatile List<ContentTypeOmission> _cachedOmissions = [];
    private readonly MappedContentTypeRepository _contentTypeRepository;
    private readonly IContentSchemaModifier[] _schemaModifiers;
    private readonly ContentTypeBaseSchemaResolver _contentTypeBaseSchemaResolver;
    private readonly GraphContentTypeDefinitions _graphContentTypeDefinitions;
    private readonly Conventions.GraphConventionStore _conventionStore;
    private readonly IGraphSynchronizationContextAccessor _contextAccessor;
    private readonly ILogger<ContentSchemaRepository> _logger;

    public ContentSchemaRepository(
        MappedContentTypeRepository contentTypeRepository,
        IEnumerable<IContentSchemaModifier> schemaModifiers,
        ContentTypeBaseSchemaResolver contentTypeBaseSchemaResolver,
        GraphContentTypeDefinitions graphContentTypeDefinitions,
        ISynchronizedObjectInstanceCache objectInstanceCache,
        Conventions.GraphConventionStore conventionStore,
        IGraphSynchronizationContextAccessor contextAccessor,
        ILogger<ContentSchemaRepository> logger
    )
    {
        _cache = objectInstanceCache;
        _contentTypeRepository = contentTypeRepository;
        // Sorted once here so that every schema receives the modifiers in ascending Order.
        _schemaModifiers = schemaModifiers.OrderBy(s => s.Order).ToArray();
        _contentTypeBaseSchemaResolver = contentTypeBaseSchemaResolver;
        _graphContentTypeDefinitions = graphContentTypeDefinitions;
        _conventionStore = conventionStore;
        _contextAccessor = contextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// Returns the whole cached set when there is no filter; otherwise returns only schemas tied to
    /// the matching content types.
    /// </summary>
    public IEnumerable<ContentSchema> List(ContentTypeFilter contentTypeFilter)
    {
        var schemas = GetAll();

        // Runs after GetAll because omissions are recorded only while the set is being built.
        ReportOmissions(contentTypeFilter);

        if (contentTypeFilter == ContentTypeFilter.NoFilter)
        {
            return schemas;
        }

        var contentTypes = _contentTypeRepository.List().Where(c => contentTypeFilter.Matches(c.Name)).ToArray();

        // A matching block or section also keeps its component schema, so a match on a block type
        // keeps two names: the component name from GetComponentPropertyType and the type's own
        // name.
        var schemaNames = contentTypes
            .Where(c =>
                c.Base == ContentTypeBase.Block
                || c.Base == VisualBuilderContentTypeBase.Section
            )
            .Select(c => PropertyTypes.GetComponentPropertyType(c.Name))
            .Concat(contentTypes.Select(c => c.Name))
            .ToList();
        // Names are compared ignoring case. Schemas from definitions, resolvers or conventions are
        // kept only if their name equals one of these names.
        return schemas.Where(s => schemaNames.Contains(s.Name, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Filters on schema names directly and, unlike the other overload, reports no omissions.
    /// </summary>
    public IEnumerable<ContentSchema> List(ContentSchemaFilter contentSchemaFilter)
    {
        var schemas = GetAll();

        if (contentSchemaFilter == ContentSchemaFilter.NoFilter)
        {
            return schemas;
        }

        return schemas.Where(s => contentSchemaFilter.Matches(s.Name));
    }

    /// <summary>
    /// Double-checked: a fast cache read without the lock, then a second read inside it, so
    /// concurrent first callers build only once.
    /// </summary>
    private ISet<ContentSchema> GetAll()
    {
        if (_cache.Get(CacheKey) is ISet<ContentSchema> cached)
            return cached;

        using (_cacheLock.EnterScope())
        {
            if (_cache.Get(CacheKey) is ISet<ContentSchema> recheck)
                return recheck;

            var contentTypes = _contentTypeRepository.List().ToArray();

            var contentSchemas = new List<ContentSchema>();
            var omissions = new List<ContentTypeOmission>();

            // This query is lazy; BuildSchema runs when AddRange enumerates it.
            var contentTypeSchemas = contentTypes
                .Where(c =>
                    c.Base == ContentTypeBase.Block
                    || c.Base == VisualBuilderContentTypeBase.Section
                )
                .Select(c =>
                {
                    var componentSchema = BuildSchema(
                        c,
                        SchemaType.Property,
                        PropertyTypes.GetComponentPropertyType(c.Name)
                    );
                    // Built-in component types keep whatever description BuildSchema gave them.
                    if (!PropertyTypes.BuiltInContentComponentProperties.Contains(c.Name))
                    {
                        componentSchema.Description =
                            $"The property type when content type '{c.Name}' is used as a property on another content type.";
                    }

                    return componentSchema;
                });
            contentSchemas.AddRange(contentTypeSchemas);

            contentSchemas.AddRange(
                _graphContentTypeDefinitions.PropertyTypeDefinitions.Select(d => new ContentSchema(
                    d
                ))
            );

            // Materialized so that the omission check below inspects the same instances the
            // modifiers changed.
            var generatedSchemas = contentTypes
                .Select(c => (ContentType: c, Schema: BuildSchema(c, SchemaType.ContentType)))
                .ToArray();
            contentSchemas.AddRange(generatedSchemas.Select(s => s.Schema));

            contentSchemas.AddRange(_contentTypeBaseSchemaResolver.GetAllSchemas());

            foreach (var componentDefinition in _conventionStore.GetComponentDefinitions())
            {
                contentSchemas.Add(
                    new ContentSchema(componentDefinition.ToContentTypeDefinition())
                );
            }

            // Scans all schemas gathered so far, rewrites their reference properties in place, and
            // appends the new typed reference schemas. It must run before the modifiers so the
            // modifiers also see these schemas.
            contentSchemas.AddRange(ResolveTypedReferenceSchemas(contentSchemas));

            foreach (var schema in contentSchemas)
            {
                foreach (var modifier in _schemaModifiers)
                {
                    modifier.ModifySchema(schema);
                }
            }

            // Runs after the modifiers, so a modifier that adds properties prevents the warning. A
            // null Properties counts as empty.
            foreach (var (contentType, generated) in generatedSchemas)
            {
                if (generated.Properties is not { Count: > 0 })
                {
                    _logger.ContentTypeWithoutFields(contentType.Name);
                    omissions.Add(new ContentTypeOmission(contentType, EmptyContentTypeWarning));
                }
            }

            // ToHashSet keeps the first schema added for each key, so earlier entries such as
            // component schemas win over later entries the comparer treats as equal.
            var result = new ReadOnlySet<ContentSchema>(
                contentSchemas.ToHashSet(new ContentSchemaNameComparer())
            );
            // Tied to the master key, so evicting that key drops the cached schemas and the next
            // call rebuilds them.
            _cache.Insert(
                CacheKey,
                result,
                new CacheEvictionPolicy(null, new[] { "EP:MasterContentType" })
            );
            // Published after the insert, inside the lock, so the omissions always match the set
            // just built.
            _cachedOmissions = omissions;

            return result;
        }
    }

    /// <summary>
    /// Reports schema omissions recorded during the last schema build through the current job synchronization context.
    /// </summary>
    private void ReportOmissions(ContentTypeFilter contentTypeFilter)
    {
        // No job context, or nothing recorded, means no work. The same omissions are reported
        // again on every call until the next rebuild.
        if (_contextAccessor.JobContext() is not { } jobContext || _cachedOmissions.Count == 0)
        {
            return;
        }

        foreach (var omission in _cachedOmissions)
        {
            // Without a filter every omission is reported; otherwise only omissions for content
            // types whose names match.
            if (
                contentTypeFilter == ContentTypeFilter.NoFilter
                || contentTypeFilter.Matches(omission.ContentType.Name)
            )
            {
                jobContext.AddContentTypeWarning(
                    omission.ContentType,
                    GraphSynchronizationErrorType.Warning,
                    omission.Message
                );
            }
        }
    }

    /// <summary>
    /// Clears the omissions as well, so no stale warnings remain between the removal and the next
    /// build.
    /// </summary>
    internal void CleanCache()
    {
        _cachedOmissions = [];
        _cache.Remove(CacheKey);
    }

    /// <summary>
    /// Builds one schema from a content type. The typeKey is set only for component schemas.
    /// </summary>
    private ContentSchema BuildSchema(
        ContentType contentType,
        SchemaType schemaType,
        string? typeKey = null
    )
    {
        var excludedProperties = _contentTypeBaseSchemaResolver.ResolveExcludedProperties(
            contentType.Base
        );

        // Properties for which CanIndexProperty returns false are handed to ContentSchema through
        // this predicate.
        var validator = new PropertyValidator(_contentTypeRepository, excludedProperties);

        var contentSchema = new ContentSchema(
            contentType,
            schemaType,
            typeKey,
            validator.CanIndexProperty
        ) { Abstract = contentType.IsContract };

        // Property schemas inherit nothing; content type schemas list their contracts.
        if (schemaType == SchemaType.Property)
        {
            contentSchema.ContentType = [];
        }
        else
        {
            // Only the first base schema is used. Contracts X and Y with base schema Z give [X, Y,
            // Z].
            var inheritedType = _contentTypeBaseSchemaResolver
                .ResolveBaseSchemas(contentType.Base)
                .FirstOrDefault();
            var contentTypes = contentType.Contracts.Select(c => c.Name);
            if (inheritedType != null)
            {
                contentTypes = contentTypes.Concat([inheritedType]);
            }

            contentSchema.ContentType = contentTypes.ToArray();
        }

        // Computed fields are added after the indexable properties, so a property with the same
        // name keeps its place and the field is only logged.
        var fieldConventions = _conventionStore.GetFieldConventions(contentType);
        if (fieldConventions is not null)
        {
            foreach (var computedField in fieldConventions.ComputedFields)
            {
                if (!contentSchema.Properties.TryAdd(
                    computedField.FieldName,
                    new PropertySchema(computedField.GraphProperty)))
                {
                    _logger.ComputedFieldNameConflict(
                        computedField.FieldName,
                        contentType.Name
                    );
                }
            }
        }

        return contentSchema;
    }

    /// <summary>
    /// Gives page and content reference properties a schema for their allowed item type, sharing
    /// one schema per item type and list shape.
    /// </summary>
    private IEnumerable<ContentSchema> ResolveTypedReferenceSchemas(
        IEnumerable<ContentSchema> contentSchemas
    )
    {
        // A null value marks a type already found unusable, so it is not looked up again.
        var typedReferenceSchemas = new Dictionary<
            (string Key, bool IsList),
            ContentSchema?
        >();

        // Only schemas with properties are scanned, and only properties that carry a
        // PropertyDefinition.
        foreach (var schema in contentSchemas.Where(s => s.Properties is not null))
        {
            foreach (var property in schema.Properties!.Values)
            {
                if (property.PropertyDefinition is null)
                    continue;

                if (
                    property.PropertyDefinition.Type.DataType is PropertyDataType.PageReference
                        or PropertyDataType.ContentReference
                )
                {
                    // Uses the name of the item type reference; a reference with no item type
                    // returns null and is left unchanged.
                    var definedContentType = property.PropertyDefinition.ItemTypeReference?.Name;
                    var typedName = ResolveTypedReferenceSchemaName(
                        definedContentType,
                        property.IsList,
                        typedReferenceSchemas
                    );

                    // RawType changes only when a typed schema exists; otherwise the property
                    // keeps its default type.
                    if (!string.IsNullOrEmpty(typedName))
                    {
                        property.RawType = typedName;
                    }
                }
            }
        }

        // Yields one schema per distinct (type name, list) pair that resolved.
        return typedReferenceSchemas.Values.Where(s => s is not null).Select(s => s!);
    }

    private string? ResolveTypedReferenceSchemaName(
        string? contentTypeKey,
        bool isList,
        Dictionary<(string Key, bool IsList), ContentSchema?> typedReferenceSchemas
    )
    {
        // Null or empty keys are not stored.
        if (string.IsNullOrEmpty(contentTypeKey))
            return null;

        var cacheKey = (contentTypeKey, isList);
        if (typedReferenceSchemas.TryGetValue(cacheKey, out var cached))
        {
            return cached?.Name;
        }

        var referencedContentType = _contentTypeRepository.Get(contentTypeKey);
        // Only content types whose Source equals "graph", ignoring case, get a typed schema; a
        // missing type fails this check too.
        if (
            !string.Equals(
                referencedContentType?.Source,
                "graph",
                StringComparison.OrdinalIgnoreCase
            )
        )
        {
            typedReferenceSchemas.Add(cacheKey, null);
            return null;
        }

        // Separate keys for single and list use, so one type can produce two schemas.
        var schema = PropertySchemas.CreateGraphReferenceSchema(referencedContentType!, isList);
        typedReferenceSchemas.Add(cacheKey, schema);
        return schema.Name;
    }

    /// <summary>
    /// Decides per property whether it belongs in a schema, using the exclusions for the content
    /// type's base.
    /// </summary>
    private sealed class PropertyValidator
    {
        private readonly MappedContentTypeRepository _contentTypeRepository;
        private readonly IReadOnlySet<string> _excludedProperties;

        public PropertyValidator(
            MappedContentTypeRepository contentTypeRepository,
            IReadOnlySet<string> excludedProperties
        )
        {
            _contentTypeRepository = contentTypeRepository;
            _excludedProperties = excludedProperties;
        }

        /// <summary>
        /// Rejects properties marked NoIndex, Category properties, names excluded for the base, and
        /// Block properties whose item type does not resolve by GUID; all others pass.
        /// </summary>
        public bool CanIndexProperty(PropertyDefinition property)
        {
            if (property.IndexingType == IndexingType.None)
            {
                return false;
            }

            if (property.Type.DataType is PropertyDataType.Category)
            {
                return false;
            }

            if (_excludedProperties.Contains(property.Name))
            {
                return false;
            }

            if (
                property.Type.DataType is PropertyDataType.Block
                && _contentTypeRepository.Get(property.ItemTypeReference.GUID) is null
            )
            {
                return false;
            }

            return true;
        }
    }
}

internal static partial class ContentSchemaRepositoryLoggerExtensions
{
    /// <summary>
    /// The logging method bodies are generated from these attributes at compile time.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The content type '{ContentTypeName}' has no indexable properties and no computed fields, so it contributes no queryable fields of its own to the graph schema. Add an indexable property or a computed field."
    )]
    public static partial void ContentTypeWithoutFields(
        this ILogger<ContentSchemaRepository> logger,
        string contentTypeName
    );

    /// <summary>
    /// Logged from BuildSchema when an existing property name blocks a computed field.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The computed field '{FieldName}' on the content type '{ContentType}' cannot be added because a property with the same name already exists on the schema."
    )]
    public static partial void ComputedFieldNameConflict(
        this ILogger<ContentSchemaRepository> logger,
        string fieldName,
        string contentType
    );
}
