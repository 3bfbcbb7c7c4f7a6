/*
 * Declares the PATH link, which pairs the _metadata.path field with the _metadata.key field.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Links;

internal sealed class PathGraphLink : IGraphLink
{
    public string Name { get; } = "PATH";
    public string FromField { get; } = "_metadata.path";
    public string ToField { get; } = "_metadata.key";
}
