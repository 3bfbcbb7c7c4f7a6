/*
 * Declares the DEFAULT link, which pairs _metadata.key with _metadata.container, the same fields
 * as ITEMS.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Links;

internal sealed class DefaultGraphLink : IGraphLink
{
    public string Name { get; } = "DEFAULT";
    public string FromField { get; } = "_metadata.key";
    public string ToField { get; } = "_metadata.container";
}
