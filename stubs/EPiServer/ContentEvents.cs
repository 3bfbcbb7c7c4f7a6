/*
 * Stands in for the host's API: the content events of EPiServer (IContentEvents and the event
 * argument classes raised when content is created, saved, published, moved or deleted).
 */
using System.Collections;
using System.Globalization;
using EPiServer.Core;

namespace EPiServer;

public class ContentEventArgs : EventArgs
{
    public ContentEventArgs(ContentReference contentLink, IContent? content = null)
        => (ContentLink, Content) = (contentLink, content!);

    public ContentReference ContentLink { get; set; }
    public IContent Content { get; set; }
    /// <summary>State handed from an "-ing" event to its "-ed" event; a missing key reads as null.</summary>
    public IDictionary Items { get; } = new Hashtable();
}

/// <summary>Raised when a language version of content is created or deleted.</summary>
public class ContentLanguageEventArgs(ContentReference contentLink, IContent? content, CultureInfo? language)
    : ContentEventArgs(contentLink, content)
{
    public CultureInfo? Language { get; } = language;
}

public class SaveContentEventArgs(ContentReference contentLink, IContent content, StatusTransition transition)
    : ContentEventArgs(contentLink, content)
{
    public StatusTransition Transition { get; } = transition;
}

public class DeleteContentEventArgs(ContentReference contentLink, IContent? content)
    : ContentEventArgs(contentLink, content)
{
    /// <summary>Descendants deleted with the content; set by the "-ing" event, read by the "-ed" one.</summary>
    public IList<ContentReference>? DeletedDescendents { get; set; }
}

public class MoveContentEventArgs(ContentReference contentLink, IContent? content, ContentReference targetLink)
    : ContentEventArgs(contentLink, content)
{
    public ContentReference TargetLink { get; } = targetLink;
    public IEnumerable<ContentReference> Descendents { get; set; } = [];
}

public interface IContentEvents
{
    event EventHandler<ContentEventArgs> CreatingContent;
    event EventHandler<ContentEventArgs> CreatedContent;
    event EventHandler<ContentEventArgs> CreatingContentLanguage;
    event EventHandler<ContentEventArgs> CreatedContentLanguage;
    event EventHandler<ContentEventArgs> DeletingContentLanguage;
    event EventHandler<ContentEventArgs> DeletedContentLanguage;
    event EventHandler<ContentEventArgs> SavedContent;
    event EventHandler<ContentEventArgs> CheckedOutContent;
    event EventHandler<ContentEventArgs> CheckedInContent;
    event EventHandler<ContentEventArgs> RequestedApproval;
    event EventHandler<ContentEventArgs> RejectedContent;
    event EventHandler<ContentEventArgs> PublishingContent;
    event EventHandler<ContentEventArgs> PublishedContent;
    event EventHandler<ContentEventArgs> DeletingContentVersion;
    event EventHandler<ContentEventArgs> DeletedContentVersion;
    event EventHandler<DeleteContentEventArgs> DeletingContent;
    event EventHandler<DeleteContentEventArgs> DeletedContent;
    event EventHandler<ContentEventArgs> MovedContent;
}
