/*
 * Ordered hook that receives a content schema to alter and returns nothing.
 */
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal interface IContentSchemaModifier
{
    int Order { get; }

    void ModifySchema(ContentSchema schema);
}
