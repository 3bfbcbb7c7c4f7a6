/*
 * Holds only a required module URL, set once when created.
 */
namespace Dalnonix.Graph.Cms.UI.Models;

internal sealed class SmoothRebuildViewModel
{
    public required string ModuleUrl { get; init; }
}
