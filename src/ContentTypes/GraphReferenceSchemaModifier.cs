/*
 * Schema modifier that adds an item property to the ContentReference schema, typed by the
 * GraphSchemas.Data interface and type names, so a reference can expose its target in the graph.
 */
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.ContentTypes;

/// <summary>
/// Custom schema modifier implementation for graph references.
/// </summary>
internal class GraphReferenceSchemaModifier : IContentSchemaModifier
{
    private const string FieldName = "item";

    /// <summary>
    /// The order of execution.
    /// </summary>
    // Use high order to ensure any modifications by other modifiers are applied first
    public int Order => int.MaxValue - 10;

    /// <summary>
    /// Modifies the graph schemas.
    /// </summary>
    /// <param name="schema">The content schema.</param>
    public void ModifySchema(ContentSchema schema)
    {
        // Exact name match that respects case, so other schemas pass through unchanged.
        if (schema.Name == "ContentReference")
        {
            // Does nothing when Properties is null, and TryAdd keeps any item entry that is
            // already there instead of overwriting it.
            schema.Properties?.TryAdd(FieldName, new PropertySchema(
                new GraphReferenceProperty(GraphSchemas.Data.InterfaceName,
                GraphSchemas.Data.TypeName)));
        }
    }
}
