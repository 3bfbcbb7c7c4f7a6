/*
 * Holds a component's name, property set and optional description, and turns it into a content
 * type definition of the Property kind. Create checks the name and builds a read-only set of the
 * properties, with duplicates removed. ToContentTypeDefinition passes that set and the description
 * on to GraphContentTypeDefinition.Create, which builds its own set again.
 */
using System.Collections.ObjectModel;

// ReSharper disable once CheckNamespace
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

/// <summary>
/// Represents a component definition in the content graph.
/// </summary>
public sealed record GraphComponentDefinition
{
    /// <summary>
    /// Stores the values as given without checks, so callers outside the assembly must go through
    /// Create.
    /// </summary>
    internal GraphComponentDefinition(string name, IReadOnlySet<GraphPropertyDefinition> properties,
        string? description = null)
    {
        Name = name;
        Properties = properties;
        Description = description;
    }

    /// <summary>
    /// The name of the component type
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// The properties contained by the component
    /// </summary>
    public IReadOnlySet<GraphPropertyDefinition> Properties { get; init; }

    /// <summary>
    /// Optional description of the component, shown in Dalnonix Graph GUI.
    /// </summary>
    public string? Description { get; init; }
    
    /// <summary>
    /// Used internally to create a new component definition after having parsed cms metadata.
    /// </summary>
    public static GraphComponentDefinition Create(
        string name,
        IEnumerable<GraphPropertyDefinition>? properties = null,
        string? description = null)
    {
        // Throws for a null, empty or whitespace-only name before anything is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        
        // Null properties give the shared empty set. Otherwise the HashSet treats entries as equal
        // when GraphPropertyDefinitionNameComparer.Default says so, and it keeps the first of any
        // such group.
        var propertiesSet = properties is null
            ? ReadOnlySet<GraphPropertyDefinition>.Empty
            : new ReadOnlySet<GraphPropertyDefinition>(new HashSet<GraphPropertyDefinition>(properties, GraphPropertyDefinitionNameComparer.Default));
        
        return new GraphComponentDefinition(
            name,
            propertiesSet,
            description);
    }

    /// <summary>
    /// No base types are passed and the result is not abstract, because those arguments keep their
    /// defaults.
    /// </summary>
    internal GraphContentTypeDefinition ToContentTypeDefinition()
    {
        return GraphContentTypeDefinition.Create(
            Name,
            GraphContentTypeDefinitionType.Property,
            properties: Properties,
            description: Description);
    }
}
