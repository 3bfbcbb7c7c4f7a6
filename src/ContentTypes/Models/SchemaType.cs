/*
 * Has the same two members as GraphContentTypeDefinitionType: a whole content type or a property.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal enum SchemaType
{
    ContentType,
    Property,
}
