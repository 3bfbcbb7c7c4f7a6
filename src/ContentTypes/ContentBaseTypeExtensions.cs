/*
 * Treats a base type as a component only when it is the block or section base type.
 */
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Content;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal static class ContentBaseTypeExtensions
{
    public static bool IsComponent(this ContentTypeBase baseType)
        => baseType == ContentTypeBase.Block || baseType == VisualBuilderContentBaseType.Section;
}
