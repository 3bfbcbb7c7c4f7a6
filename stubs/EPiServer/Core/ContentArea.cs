/*
 * Stands in for the host's API: EPiServer.Core.ContentArea, an ordered list of content items
 * (shared content by reference, or an inline block) with per-item render settings and roles.
 */
namespace EPiServer.Core;

public class ContentArea
{
    public IList<ContentAreaItem> Items { get; set; } = new List<ContentAreaItem>();
}

public class ContentAreaItem
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    public Guid ContentGuid { get; set; }
    public IContentData? InlineBlock { get; set; }
    public IEnumerable<string>? AllowedRoles { get; set; }
    public IDictionary<string, string> RenderSettings { get; set; } = new Dictionary<string, string>();
}
