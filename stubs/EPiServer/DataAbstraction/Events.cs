/*
 * Stands in for the host's API: EPiServer.DataAbstraction events and services around content
 * types and security: content type saved/deleted events, page type
 * conversion, content security saves, content model usage, and common-draft changes.
 */
using EPiServer.Core;
using EPiServer.Security;

namespace EPiServer.DataAbstraction
{
    /// <summary>How big a change to a content type is.</summary>
    public enum VersionComponent
    {
        None = 0,
        Minor,
        Major,
    }

    public class ContentSecurityEventArg(ContentReference contentLink, ContentSecurityDescriptor contentSecurityDescriptor) : EventArgs
    {
        public ContentReference ContentLink { get; } = contentLink;
        public ContentSecurityDescriptor ContentSecurityDescriptor { get; } = contentSecurityDescriptor;
        public ContentSecurityDescriptor? PreviousContentSecurityDescriptor { get; init; }
    }

    public interface IContentSecurityEvents
    {
        event EventHandler<ContentSecurityEventArg> ContentSecuritySaved;
    }

    public class ConvertedPageEventArgs(ContentReference pageLink, PageType toPageType, bool recursive) : EventArgs
    {
        public ContentReference PageLink { get; } = pageLink;
        public PageType ToPageType { get; } = toPageType;
        public bool Recursive { get; } = recursive;
    }

    /// <summary>Page type conversion: the host's content store converts the pages, then raises PagesConverted.</summary>
    public static class PageTypeConverter
    {
        public static event EventHandler<ConvertedPageEventArgs>? PagesConverted;

        internal static void OnPagesConverted(object sender, ConvertedPageEventArgs e) => PagesConverted?.Invoke(sender, e);
    }

    /// <summary>Where content of a content type is used.</summary>
    public class ContentUsage
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    }

    public interface IContentModelUsage
    {
        IEnumerable<ContentUsage> ListContentOfContentType(ContentType contentType);
    }
}

namespace EPiServer.DataAbstraction.Events
{
    public class ContentTypeSavedEvent(ContentType contentType, bool isNew, VersionComponent change)
    {
        public ContentType ContentType { get; } = contentType;
        public bool IsNew { get; } = isNew;
        public VersionComponent Change { get; } = change;
    }

    public class ContentTypeBatchSavedEvent(IEnumerable<ContentTypeSavedEvent> savedEvents)
    {
        public IEnumerable<ContentTypeSavedEvent> SavedEvents { get; } = savedEvents;
    }

    public class ContentTypeDeletedEvent;
}

namespace EPiServer.Core
{
    /// <summary>Another version became the common draft of a content item.</summary>
    public class CommonDraftAssignedEvent(ContentReference contentLink, ContentReference originalCommonDraft)
    {
        public ContentReference ContentLink { get; } = contentLink;
        public ContentReference OriginalCommonDraft { get; } = originalCommonDraft;
    }
}
