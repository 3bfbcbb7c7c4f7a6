/*
 * Public description of a named link that joins a source field to a target field.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Links;

public interface IGraphLink
{
    string Name { get; }

    string FromField { get; }

    string ToField { get; }
}
