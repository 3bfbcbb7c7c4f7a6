/*
 * Describes a content type by its name, kind, ordered base type names, property set, abstract flag
 * and description. Every factory ends in the internal Create. That overload checks the name,
 * copies the base types into a read-only list and removes duplicate properties into a read-only
 * set. The public Create and CreateAbstract always use the ContentType kind and differ only in the
 * abstract flag, so only code inside the assembly can build Property-kind definitions.
 */
using System.Collections.ObjectModel;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

public sealed record GraphContentTypeDefinition
{
    internal GraphContentTypeDefinition(
        string name,
        GraphContentTypeDefinitionType type,
        IReadOnlyList<string> baseTypes,
        IReadOnlySet<GraphPropertyDefinition> properties,
        bool isAbstract = false,
        string? description = null)
    {
        Name = name;
        Type = type;
        BaseTypes = baseTypes;
        Properties = properties;
        IsAbstract = isAbstract;
        Description = description;
    }

    public string Name { get; init; }
    /// <summary>
    /// Internal, so outside callers cannot read or set the kind; it tells ContentType definitions
    /// apart from Property ones.
    /// </summary>
    internal GraphContentTypeDefinitionType Type { get; init; }
    public IReadOnlyList<string> BaseTypes { get; init; }
    public IReadOnlySet<GraphPropertyDefinition> Properties { get; init; }
    public bool IsAbstract { get; init; }
    public string? Description { get; init; }
    
    internal static GraphContentTypeDefinition Create(string name,
        GraphContentTypeDefinitionType type,
        IEnumerable<string>? baseTypes = null,
        IEnumerable<GraphPropertyDefinition>? properties = null,
        bool isAbstract = false,
        string? description = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // ToList copies the sequence, so later changes to the caller's collection do not show up
        // here. The order and any repeated base type names are kept, and null gives an empty list.
        IReadOnlyList<string> baseTypesList = baseTypes?.ToList().AsReadOnly() ?? [];
        // Removes duplicates with the same comparer as GraphComponentDefinition.Create, keeping
        // the first of any entries it treats as equal; null gives the shared empty set.
        ReadOnlySet<GraphPropertyDefinition> propertiesSet = properties is null
            ? ReadOnlySet<GraphPropertyDefinition>.Empty
            : new ReadOnlySet<GraphPropertyDefinition>(new HashSet<GraphPropertyDefinition>(properties, GraphPropertyDefinitionNameComparer.Default));
        
        return new GraphContentTypeDefinition(
            name,
            type,
            baseTypesList,
            propertiesSet,
            isAbstract,
            description
        );
    }
    
    /// <summary>
    /// Public entry for concrete content types; the result is never abstract.
    /// </summary>
    public static GraphContentTypeDefinition Create(string name,
        IEnumerable<string>? baseTypes = null,
        IEnumerable<GraphPropertyDefinition>? properties = null,
        string? description = null)
    {
        return Create(
            name,
            GraphContentTypeDefinitionType.ContentType,
            baseTypes,
            properties,
            false,
            description);
    }
    
    /// <summary>
    /// For example, CreateAbstract("X") gives ContentType kind, no base types, an empty property
    /// set and IsAbstract true.
    /// </summary>
    public static GraphContentTypeDefinition CreateAbstract(string name,
        IEnumerable<string>? baseTypes = null,
        IEnumerable<GraphPropertyDefinition>? properties = null,
        string? description = null)
    {
        return Create(
            name,
            GraphContentTypeDefinitionType.ContentType,
            baseTypes,
            properties,
            true,
            description);
    }
}
