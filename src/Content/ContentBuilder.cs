/*
 * Wraps one IndexedContent document so calling code can add typed properties and components to it.
 * Each property name is looked up in the given content schemas, mapped to its indexed key by
 * PropertyKeyMapper, checked against earlier additions and then stored. For a component, the
 * builder finds the property schema, checks that its list or single form matches the call, and
 * loads the component's own schema from the repository. It then runs the caller's callback on a
 * GraphPropertyBuilder or a GraphComponentListBuilder and stores the built result through
 * AddProperty. Property names that start with an underscore tell those child builders to skip the
 * type suffix.
 */
using System.Collections.Frozen;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Mapping;
using Dalnonix.Graph.Cms.ContentTypes;
using PropertySchema = Dalnonix.Graph.Cms.ContentTypes.Models.PropertySchema;

namespace Dalnonix.Graph.Cms.Content;

/// <summary>
/// Builds indexable content for Dalnonix Graph.
/// </summary>
public sealed class ContentBuilder
{
    private readonly ContentSchemaRepository _contentSchemaRepository;
    private readonly IndexedContent _indexedContent;
    /// <summary>
    /// The schemas are searched in order, and the first one that defines a property name supplies
    /// its PropertySchema.
    /// </summary>
    private readonly IEnumerable<ContentTypes.Models.ContentSchema> _contentSchemas;
    /// <summary>
    /// Filled on the first read of ContentTypes; later changes to Metadata.Types are not seen
    /// through this property.
    /// </summary>
    private IEnumerable<string>? _contentTypes;

    internal ContentBuilder(
        ContentSchemaRepository contentSchemaRepository,
        IndexedContent indexedContent,
        IEnumerable<ContentTypes.Models.ContentSchema> contentSchemas)
    {
        _contentSchemaRepository = contentSchemaRepository;
        _indexedContent = indexedContent;
        _contentSchemas = contentSchemas;
    }

    /// <summary>
    /// Gets the unique key of the content.
    /// </summary>
    public string Key => _indexedContent.Metadata.Key;

    /// <summary>
    /// Gets the content type identifier.
    /// </summary>
    public string ContentType => _indexedContent.TypeName;

    /// <summary>
    /// Gets the content types.
    /// </summary>
    public IEnumerable<string> ContentTypes => _contentTypes ??= _indexedContent.Metadata.Types.ToList().AsReadOnly();

    /// <summary>
    /// Gets the locale of the content.
    /// </summary>
    public string? Locale => _indexedContent.Metadata.Locale;

    /// <summary>
    /// Adds a property to the indexed content.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    /// <param name="value">Value of the property.</param>
    public void AddProperty(string propertyName, object value)
    {
        string propertyKey = GetMappedPropertyKey(propertyName);
        // GetMappedPropertyKey has already thrown for an unknown or repeated name, so TryAdd
        // stores the value under the mapped key.
        _indexedContent.Properties.TryAdd(propertyKey, value);
    }

    /// <summary>
    /// Adds a component to the indexed content synchronously.
    /// </summary>
    /// <param name="propertyName">Name of the component property.</param>
    /// <param name="configure">Configuration callback for the component builder.</param>
    public void AddComponent(string propertyName, Action<GraphPropertyBuilder> configure)
    {
        // The schema is resolved before the callback, so an unknown name or a list/single mismatch
        // throws before any caller code runs.
        var schema = ResolveComponentSchema(propertyName, isList: false);
        var builder = new GraphPropertyBuilder(_contentSchemaRepository, schema, skipTypeSuffix: ShouldSkipTypeSuffix(propertyName));
        configure(builder);
        // AddProperty runs after configure, so a repeated property name throws only after the
        // callback's work, and the built component is discarded.
        AddProperty(propertyName, builder.Build());
    }

    /// <summary>
    /// Adds a component to the indexed content asynchronously.
    /// </summary>
    /// <param name="propertyName">Name of the component property.</param>
    /// <param name="configure">Configuration callback for the component builder.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task AddComponentAsync(
        string propertyName,
        Func<GraphPropertyBuilder, CancellationToken, Task> configure,
        CancellationToken cancellationToken = default)
    {
        var schema = ResolveComponentSchema(propertyName, isList: false);
        var builder = new GraphPropertyBuilder(_contentSchemaRepository, schema, skipTypeSuffix: ShouldSkipTypeSuffix(propertyName));
        // The cancellation token is passed only to the callback; schema lookup and AddProperty
        // don't observe it.
        await configure(builder, cancellationToken);
        AddProperty(propertyName, builder.Build());
    }

    /// <summary>
    /// Adds a list of components to the indexed content synchronously.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    /// <param name="configure">Configuration callback for the list builder.</param>
    public void AddComponentList(string propertyName, Action<GraphComponentListBuilder> configure)
    {
        // Uses the same resolution as AddComponent, but requires the property schema to be a list.
        var schema = ResolveComponentSchema(propertyName, isList: true);
        var builder = new GraphComponentListBuilder(_contentSchemaRepository, schema, skipTypeSuffix: ShouldSkipTypeSuffix(propertyName));
        configure(builder);
        AddProperty(propertyName, builder.Build());
    }

    /// <summary>
    /// Adds a list of components to the indexed content asynchronously.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    /// <param name="configure">Configuration callback for the list builder.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task AddComponentListAsync(
        string propertyName,
        Func<GraphComponentListBuilder, CancellationToken, Task> configure,
        CancellationToken cancellationToken = default)
    {
        var schema = ResolveComponentSchema(propertyName, isList: true);
        var listBuilder = new GraphComponentListBuilder(_contentSchemaRepository, schema, skipTypeSuffix: ShouldSkipTypeSuffix(propertyName));
        await configure(listBuilder, cancellationToken);
        // The stored value is the list builder's live item list, not a copy.
        AddProperty(propertyName, listBuilder.Build());
    }

    private ContentTypes.Models.ContentSchema ResolveComponentSchema(string propertyName, bool isList)
    {
        PropertySchema? propertySchema = null;

        // All stops at the first schema whose TryGetValue succeeds, which leaves propertySchema
        // set from that schema; schemas with null Properties are skipped, and an empty schema list
        // always throws.
        if (_contentSchemas.All(s => !(s.Properties?.TryGetValue(propertyName, out propertySchema) ?? false)))
        {
            throw new InvalidOperationException(
                $"Property '{propertyName}' does not exist in content schemas. Ensure the property is defined in the schema for content type '{ContentType}' or its base types.");
        }

        // These two checks keep a list property out of AddComponent and a single property out of
        // AddComponentList.
        if (propertySchema!.IsList && !isList)
        {
            throw new InvalidOperationException(
                $"Property '{propertyName}' is a list component. Use {nameof(AddComponentList)} or {nameof(AddComponentListAsync)} instead.");
        }

        if (!propertySchema.IsList && isList)
        {
            throw new InvalidOperationException(
                $"Property '{propertyName}' is a single component, not a list. Use {nameof(AddComponent)} or {nameof(AddComponentAsync)} instead.");
        }

        // The component schema is the first one the repository returns for the property's RawType;
        // if none is found, the call throws instead of returning null.
        return _contentSchemaRepository.List(ContentSchemaFilter.Create([propertySchema.RawType])).FirstOrDefault() ?? throw new InvalidOperationException($"Unable to resolve component schema for property '{propertyName}'. Ensure the component schema is defined and associated with the property in the content schemas.");
    }

    /// <summary>
    /// Resolves property schema and maps property name to indexing format.
    /// </summary>
    private string GetMappedPropertyKey(string propertyName)
    {
        PropertySchema? propertySchema = null;

        if (_contentSchemas.All(s => !(s.Properties?.TryGetValue(propertyName, out propertySchema) ?? false)))
        {
            throw new InvalidOperationException(
                $"Property '{propertyName}' is not defined in the schema for content type '{ContentType}'. Ensure the property is declared in the content type definition or its base types.");
        }

        // Map property name to indexing format using PropertyKeyMapper for consistency
        string propertyKey = PropertyKeyMapper.MapToIndexingFormat(propertySchema!, false);

        // Check for duplicate property using both the original property name and the mapped key
        bool alreadyAdded = _indexedContent.Properties.ContainsKey(propertyName) || _indexedContent.Properties.ContainsKey(propertyKey);
        // Checking both forms catches a property added earlier under either its plain name or its
        // mapped key, even when the two differ.
        if (alreadyAdded)
        {
            throw new InvalidOperationException(
                $"Property '{propertyName}' has already been added to content '{Key}'.");
        }

        return propertyKey;
    }

    /// <summary>
    /// For example, "_metadata" returns true and "Title" returns false; an empty name also returns
    /// false.
    /// </summary>
    internal static bool ShouldSkipTypeSuffix(string propertyName)
        => propertyName.StartsWith('_');
}
