/*
 * Stands in for the host's API: EPiServer.Cms.Shell.UI.Rest, the content the editing UI is working
 * on in the current request, and the service that applies editors' changes.
 */
using EPiServer.Core;

namespace EPiServer.Cms.Shell.UI.Rest;

public class CurrentContentContext
{
    /// <summary>The content being edited; null outside an editing request.</summary>
    public ContentReference? ContentLink { get; set; }
}

/// <summary>Applies the changes editors make to content in the editing UI.</summary>
public interface IContentChangeManager
{
}
