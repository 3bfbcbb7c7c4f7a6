/*
 * Holds two required strings, set once when the object is created.
 */
namespace Dalnonix.Graph.Cms.UI.Models;

internal sealed class GraphPortalViewModel
{
    public required string PortalUrl { get; init; }

    public required string PortalOrigin { get; init; }
}
