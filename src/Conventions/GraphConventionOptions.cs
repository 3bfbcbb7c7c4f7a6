/*
 * A mutable container that the conventions builder fills during configuration and the conventions
 * provider reads.
 */
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Conventions;

/// <summary>
/// Represents configuration options for applying graph-based conventions, including content type exclusions and
/// computed field definitions.
/// </summary>
/// <remarks>Use this class to specify which content types should be excluded from graph conventions and to define
/// custom computed fields for supported types. These options are typically used to control the behavior of graph
/// processing and field generation during application configuration.</remarks>
public class GraphConventionOptions
{
    /// <summary>
    /// Excluded types are matched by exact type, and adding the same type twice has no effect.
    /// </summary>
    public HashSet<Type> ExcludedContentTypes { get; } = [];

    /// <summary>
    /// Each entry holds the list that ContentTypeConventionBuilder appends to.
    /// </summary>
    public Dictionary<Type, List<GraphComputedFieldDefinition>> ComputedFields { get; } = [];
}
