/*
 * Sets a schema's Properties to null when empty; the property pattern does not match an already
 * null dictionary.
 */
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal class RemoveEmptyPropertiesSchemaModifier : IContentSchemaModifier
{
    public int Order => int.MaxValue - 100;

    public void ModifySchema(ContentSchema schema)
    {
        if (schema.Properties is { Count: 0 })
        {
            schema.Properties = null;
        }
    }
}
