/*
 * Declares the ASSETS link, which pairs the _metadata.key field with the _metadata.owner field.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Links;

internal sealed class AssetsGraphLink : IGraphLink
{
    public string Name { get; } = "ASSETS";
    public string FromField { get; } = "_metadata.key";
    public string ToField { get; } = "_metadata.owner";
}
