/*
 * Adds an "item" property, typed by the graph data interface and type names, to the schema named
 * ContentReference; every other schema passes through unchanged.
 */
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal class GraphReferenceSchemaModifier : IContentSchemaModifier
{
    private const string FieldName = "item";

    public int Order =>
#pragma warning disable S1871
        // Use high order to ensure any modifications by other modifiers are applied first
        int.MaxValue - 10;

    public void ModifySchema(ContentSchema schema)
    {
        if (schema.Name == "ContentReference")
        {
            // TryAdd keeps any "item" property already present, and the null-conditional call
            // skips schemas whose Properties is null.
            schema.Properties?.TryAdd(
                FieldName,
                new PropertySchema(new GraphReferenceProperty(
                    GraphSchemas.Data.InterfaceName,
                    GraphSchemas.Data.TypeName)));
        }
    }

}
