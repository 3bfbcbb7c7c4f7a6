/*
 * Holds one computed field as an immutable pair: a selector expression body and the IndexingType
 * to index it with. ContentTypeConventionBuilder creates instances, and GraphConventionsProvider
 * copies them into ComputedFieldDefinition objects.
 */
using System.Linq.Expressions;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Conventions;

/// <summary>
/// Represents a computed field definition with a specified expression that defines the index type used for the field.
/// </summary>
/// <remarks>This class is used to define computed fields in the graph structure, allowing for dynamic indexing
/// based on the provided expression. The index types follow the same principles as those used in attributes like
/// `SearchableAttribute`, `SortableAttribute`, and `FacetableAttribute`.</remarks>
public sealed class GraphComputedFieldDefinition
{
    /// <summary>
    /// No validation is done, so a null body or any IndexingType value is stored as given.
    /// </summary>
    public GraphComputedFieldDefinition(Expression body, IndexingType indexingType)
    {
        Body = body;
        IndexingType = indexingType;
    }

    /// <summary>
    /// Gets the body of the computed field selector.
    /// </summary>
    /// <example>
    /// ~=> return obj.Name; would parse to MemberExpression representing obj.Name
    /// ~=> return string.Concat(obj.Name, [...]); would parse to MethodCallExpression representing string.Concat(obj.Name, [...])
    /// etc
    /// </example>
    public Expression Body { get; }

    /// <summary>
    /// Gets the type used to group and store in a particular index.
    /// </summary>
    public IndexingType IndexingType { get; }
}
