/*
 * Include filters for indexing; a null or empty list means no restriction.
 */
namespace Dalnonix.Graph.Cms.Configuration
{
    public class IncludeContent
    {
        public ICollection<int> ContentIds { get; set; } = new List<int>();
        public ICollection<string> ContentTypes { get; set; } = new List<string>();
    }
}
