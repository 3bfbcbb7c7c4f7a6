/*
 * Builds, once at construction, a table that records for each content base the schema names it
 * inherits, the chain of base providers behind it and the property names those providers declare.
 * The lookup methods only read that table. Initialize first merges the base-type lists of the CMS
 * schemas with those of the provider definitions. It then walks each built-in base's hierarchy
 * breadth-first, and afterwards lets every provider replace or add the entry for the base it
 * handles. Reset clears the table and runs the same build again, and GetAllSchemas reports CMS,
 * provider and component schemas with one entry per name.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using EPiServer.DataAbstraction;
using EPiServer.VisualBuilder;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.ContentTypes;

/// <summary>
/// Resolves build in schemas provided by <see cref="IContentTypeBaseProvider"/>
/// </summary>
internal sealed class ContentTypeBaseSchemaResolver
{
    /// <summary>
    /// Copied to an array once, so Initialize, Reset and GetAllSchemas all enumerate the same
    /// providers.
    /// </summary>
    private readonly IContentTypeBaseProvider[] _baseProviders;
    /// <summary>
    /// Keyed by content base, and changed only by Initialize and Reset.
    /// </summary>
    private readonly Dictionary<ContentTypeBase, ContentTypeBaseSchemaModel> _resolvedModels;
    private readonly GraphContentTypeDefinitions _graphContentTypeDefinitions;

    public ContentTypeBaseSchemaResolver(
        IEnumerable<IContentTypeBaseProvider> baseProviders,
        GraphContentTypeDefinitions graphContentTypeDefinitions)
    {
        _baseProviders = baseProviders.ToArray();
        _graphContentTypeDefinitions = graphContentTypeDefinitions;
        _resolvedModels = [];

        // Built here, so every lookup works as soon as the instance exists.
        Initialize();
    }

    private void Initialize()
    {
        // Case-insensitive, so "Page" and "page" name the same schema.
        var schemaBaseTypesByContentTypeName = new Dictionary<string, IReadOnlyList<string>>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var defaultSchema in _graphContentTypeDefinitions.CmsSchemas)
        {
            // Plain assignment, so a later CMS schema with the same name replaces an earlier one.
            schemaBaseTypesByContentTypeName[defaultSchema.Name] = defaultSchema.BaseTypes;
        }

        var providerByContentTypeName = new Dictionary<string, IContentTypeBaseProvider>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var baseProvider in _baseProviders)
        {
            var contentTypeDefinition = baseProvider.GetContentTypeDefinition();

            // A later provider with the same definition name replaces an earlier one here, while
            // TryAdd keeps an existing CMS schema's base types over the provider's.
            providerByContentTypeName[contentTypeDefinition.Name] = baseProvider;
            schemaBaseTypesByContentTypeName.TryAdd(
                contentTypeDefinition.Name,
                contentTypeDefinition.BaseTypes);
        }

        // Built-in bases and their schema names; note that Block resolves through the component
        // schema name.
        var contentTypeBaseTypeName = new Dictionary<ContentTypeBase, string>
        {
            { ContentTypeBase.Page, ContentKeys.Page.TypeName },
            { ContentTypeBase.Media, ContentKeys.Media.TypeName },
            { ContentTypeBase.Video, ContentKeys.Video.TypeName },
            { ContentTypeBase.Image, ContentKeys.Image.TypeName },
            { ContentTypeBase.Block, ContentKeys.Component.TypeName },
            { ContentTypeBase.Folder, ContentKeys.Folder.TypeName },
            { VisualBuilderContentTypeBase.Experience, ContentKeys.Experience.TypeName },
            { VisualBuilderContentTypeBase.Section, ContentKeys.Section.TypeName }
        };

        // Names that ResolveHierarchy moves to the end of every resolved list.
        var globalContractContentTypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            GlobalContractKeys.Item.TypeName,
            GlobalContractKeys.AssetItem.TypeName,
            GlobalContractKeys.ImageItem.TypeName,
        };

        foreach (var (contentTypeBase, contentTypeName) in contentTypeBaseTypeName)
        {
            // Built-in entries are written first so the provider loop below can overwrite them.
            _resolvedModels[contentTypeBase] = new ContentTypeBaseSchemaModel(contentTypeBase)
            {
                ImplementsBaseTypes = ResolveHierarchy(
                    contentTypeName,
                    schemaBaseTypesByContentTypeName,
                    globalContractContentTypeNames)
            };
        }

        foreach (var baseProvider in _baseProviders)
        {
            var contentTypeDefinition = baseProvider.GetContentTypeDefinition();

            var implementsBaseTypes = ResolveHierarchy(
                contentTypeDefinition.Name,
                schemaBaseTypesByContentTypeName,
                globalContractContentTypeNames);

            // A provider for a base without a built-in entry gets a new model.
            if (!_resolvedModels.TryGetValue(baseProvider.Handles, out var model))
            {
                model = new ContentTypeBaseSchemaModel(baseProvider.Handles);
                _resolvedModels[baseProvider.Handles] = model;
            }

            // Replaces any built-in hierarchy with the one walked from the provider definition's
            // own name.
            model.ImplementsBaseTypes = implementsBaseTypes;

            var providerChain = new List<IContentTypeBaseProvider>();

            // Walks from the end so the most general names come first, e.g. [X, Page, Content,
            // Item] is checked as Item, Content, Page, X, and only names with a provider join the
            // chain.
            for (var i = implementsBaseTypes.Length - 1; i >= 0; i--)
            {
                if (providerByContentTypeName.TryGetValue(
                        implementsBaseTypes[i],
                        out var chainProvider))
                {
                    providerChain.Add(chainProvider);
                }
            }

            model.ContentTypeBaseProviders = providerChain.ToArray();
            // Exclusions come from every provider in the chain, not only the one handling this
            // base.
            model.ExcludeProperties = ResolveExcludedPropertiesFromProviders(providerChain);
        }
    }

    /// <summary>
    /// Re-reads CmsSchemas and calls every provider's GetContentTypeDefinition again.
    /// </summary>
    internal void Reset()
    {
        _resolvedModels.Clear();
        Initialize();
    }

    /// <summary>
    /// Fallback for a null base or a base with no resolved entry.
    /// </summary>
    internal static IEnumerable<string> DefaultBaseSchemas => [
        ContentKeys.Content.TypeName,
        GlobalContracts.Item.Name
    ];

    public IEnumerable<string> ResolveBaseSchemas(ContentTypeBase? baseType)
    {
        if (baseType == null)
        {
            return DefaultBaseSchemas;
        }

        return _resolvedModels.TryGetValue(baseType.Value, out var model) ? model.ImplementsBaseTypes : DefaultBaseSchemas;
    }

    /// <summary>
    /// Resolve all <see cref="IContentTypeBaseProvider"/> for specified base type
    /// </summary>
    public IReadOnlyList<IContentTypeBaseProvider> ResolveProviderChain(ContentTypeBase baseType)
    {
        // Models built from the built-in map keep an empty chain unless some provider handles
        // their base.
        return _resolvedModels.TryGetValue(baseType, out var model) ? model.ContentTypeBaseProviders : [];
    }

    public System.Collections.Generic.IReadOnlySet<string> ResolveExcludedProperties(ContentTypeBase baseType)
    {
        return _resolvedModels.TryGetValue(baseType, out var model) ? model.ExcludeProperties : ReadOnlySet<string>.Empty;
    }

    public IEnumerable<ContentSchema> GetAllSchemas()
    {
        // Deferred, so providers are queried again on each enumeration of the result.
        var componentSchemas = _baseProviders
            .SelectMany(p =>
            {
                var providerSchema = p.GetContentTypeDefinition();
                var componentSchemas = p.GetComponentDefinitions().Select(c => c.ToContentTypeDefinition());
                return new GraphContentTypeDefinition[] { providerSchema }.Concat(componentSchemas);
            });

        // CMS schemas come first, so DistinctBy keeps a CMS schema over a provider or component
        // schema with the same name.
        return _graphContentTypeDefinitions.CmsSchemas
            .Concat(componentSchemas)
            .Select(x => new ContentSchema(x))
            .DistinctBy(x => x.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the schema itself, then its ancestors in breadth-first order, then any global
    /// contract names reached.
    /// </summary>
    private static string[] ResolveHierarchy(
        string schemaName,
        Dictionary<string, IReadOnlyList<string>> schemaBaseTypes,
        HashSet<string> globalContractContentTypeNames)
    {
        var resolved = new List<string>();
        var globalContracts = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();

        queue.Enqueue(schemaName);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            // Skips names already handled, which also stops cycles in the base-type lists.
            if (!seen.Add(current))
            {
                continue;
            }

            if (globalContractContentTypeNames.Contains(current))
            {
                globalContracts.Add(current);
            }
            else
            {
                resolved.Add(current);
            }

            // A name with no known base types is still kept; it just isn't expanded.
            if (!schemaBaseTypes.TryGetValue(current, out var baseTypes))
            {
                continue;
            }

            foreach (var baseType in baseTypes)
            {
                // Names can still be queued twice before being dequeued, and the seen check on
                // dequeue drops the repeat.
                if (!seen.Contains(baseType))
                {
                    queue.Enqueue(baseType);
                }
            }
        }

        // E.g. Page with bases [Content, Item] and Content with bases [Item] gives [Page, Content,
        // Item], with Item placed last.
        resolved.AddRange(globalContracts);
        return resolved.ToArray();
    }

    /// <summary>
    /// Collects public instance property names declared directly on each chain provider's model
    /// type, with inherited ones left out, merged case-insensitively.
    /// </summary>
    private static ReadOnlySet<string> ResolveExcludedPropertiesFromProviders(
        List<IContentTypeBaseProvider> providerChain)
    {
        if (providerChain.Count == 0)
        {
            return ReadOnlyCollection.CreateSet<string>();
        }

        var properties = providerChain
            .SelectMany(p => p.BaseContentModelType.GetProperties(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            .Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (properties.Count == 0)
        {
            return ReadOnlyCollection.CreateSet<string>();
        }

        return new ReadOnlySet<string>(properties);
    }
}

/// <summary>
/// Per-base result holder; every collection starts empty, so a bare model resolves to nothing.
/// </summary>
[DebuggerDisplay("{ContentTypeBase}")]
internal sealed class ContentTypeBaseSchemaModel(ContentTypeBase contentTypeBase)
{
    public ContentTypeBase ContentTypeBase { get; } = contentTypeBase;

    public string[] ImplementsBaseTypes { get; set; } = [];

    public IContentTypeBaseProvider[] ContentTypeBaseProviders { get; set; } = [];

    public IReadOnlySet<string> ExcludeProperties { get; set; } =
        ReadOnlySet<string>.Empty;
}
