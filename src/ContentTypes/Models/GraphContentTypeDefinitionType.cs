/*
 * Marks whether a definition describes a whole content type or a property.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal enum GraphContentTypeDefinitionType
{
    ContentType,
    Property,
}
