/*
 * Holds the smooth rebuild state, or null, for a view.
 */
using Dalnonix.Graph.Cms.SmoothRebuild;

namespace Dalnonix.Graph.Cms.UI.Models
{
    public class SmoothRebuildViewModel
    {
        public SmoothRebuildState? State { get; set; }
    }
}
