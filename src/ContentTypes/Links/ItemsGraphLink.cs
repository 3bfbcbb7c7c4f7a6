/*
 * Declares the ITEMS link, which pairs _metadata.key with _metadata.container.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Links;

internal sealed class ItemsGraphLink : IGraphLink
{
    public string Name { get; } = "ITEMS";
    public string FromField { get; } = "_metadata.key";
    public string ToField { get; } = "_metadata.container";
}
