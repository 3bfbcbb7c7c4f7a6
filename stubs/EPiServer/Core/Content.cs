/*
 * Stands in for the host's API: the content model of EPiServer.Core (IContent and the optional
 * interfaces content may implement, the ContentData base with its property collection, and the
 * plain data holders PageData, BlockData, MediaData, ImageData, VideoData, ContentFolder,
 * ContentAssetFolder).
 */
using System.Globalization;
using EPiServer.Framework.Blobs;
using EPiServer.Security;

namespace EPiServer.Core;

public interface IContentData
{
    PropertyDataCollection Property { get; }
    int ContentTypeID { get; set; }
}

public interface IContent : IContentData
{
    string Name { get; set; }
    ContentReference ContentLink { get; set; }
    ContentReference ParentLink { get; set; }
    Guid ContentGuid { get; set; }
    bool IsDeleted { get; set; }
}

public interface ILocale
{
    CultureInfo Language { get; }
}

public interface ILocalizable : ILocale
{
    new CultureInfo Language { get; set; }
    IEnumerable<CultureInfo> ExistingLanguages { get; set; }
    CultureInfo MasterLanguage { get; set; }
}

public interface IVersionable
{
    VersionStatus Status { get; set; }
    DateTime? StartPublish { get; set; }
    DateTime? StopPublish { get; set; }
    string? Variation { get; set; }
    /// <summary>The version number (work id) of this version.</summary>
    int Version { get; }
    /// <summary>True while the content has never been published.</summary>
    bool IsPendingPublish { get; }
}

public interface IChangeTrackable
{
    DateTime Saved { get; set; }
    DateTime Changed { get; set; }
    DateTime Created { get; set; }
    string ChangedBy { get; set; }
    string CreatedBy { get; set; }
}

public interface IRoutable
{
    string RouteSegment { get; set; }
}

public interface ICategorizable
{
    CategoryList Category { get; set; }
}

public interface IContentAsset : IContent
{
    Guid ContentOwnerID { get; set; }
}

public interface IContentMedia : IContent
{
    Blob? BinaryData { get; set; }
    Uri? BinaryDataContainer { get; }
    Blob? Thumbnail { get; set; }
    string? MimeType { get; }
}

public interface IContentImage : IContentMedia { }

public enum VersionStatus
{
    NotCreated = 0,
    Rejected = 1,
    CheckedOut = 2,
    CheckedIn = 3,
    Published = 4,
    PreviouslyPublished = 5,
    DelayedPublish = 6,
    AwaitingApproval = 7,
}

/// <summary>Base of all content: the property collection, read and written by name.</summary>
public abstract class ContentData : IContentData
{
    public PropertyDataCollection Property { get; } = new();
    public int ContentTypeID { get; set; }

    public object? this[string name]
    {
        get => Property[name]?.Value;
        set
        {
            var property = Property[name] ?? throw new KeyNotFoundException($"No property '{name}'.");
            property.Value = value;
        }
    }
}

/// <summary>Common state of content items that live in the content tree.</summary>
public abstract class ContentItemData : ContentData, IContent, ILocalizable, IVersionable, IChangeTrackable, IRoutable, IContentSecurable
{
    /// <summary>
    /// Name, the links, language, status and the other item state here are plain fields, not
    /// entries in Property, so this["PageName"] finds nothing in this stub, whereas EPiServer's
    /// PageData keeps such values as named properties (PageName, PageLink and the like) in its
    /// property collection.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
    public Guid ContentGuid { get; set; }
    public bool IsDeleted { get; set; }
    public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
    public IEnumerable<CultureInfo> ExistingLanguages { get; set; } = [];
    public CultureInfo MasterLanguage { get; set; } = CultureInfo.InvariantCulture;
    public VersionStatus Status { get; set; }
    public DateTime? StartPublish { get; set; }
    public DateTime? StopPublish { get; set; }
    public string? Variation { get; set; }
    public int Version => ContentLink.WorkID;
    public bool IsPendingPublish { get; set; }
    public DateTime Saved { get; set; }
    public DateTime Changed { get; set; }
    public DateTime Created { get; set; }
    public string ChangedBy { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
    public string RouteSegment { get; set; } = string.Empty;

    /// <summary>Access rights; by default everyone, the search indexer included, may read.</summary>
    public ContentSecurityDescriptor SecurityDescriptor { get; set; } = new()
    {
        Entries = [new(EveryoneRole.RoleName, AccessLevel.Read, SecurityEntityType.Role), new(SearchIndexerRole.RoleName, AccessLevel.Read, SecurityEntityType.Role)],
    };

    public ContentSecurityDescriptor GetContentSecurityDescriptor() => SecurityDescriptor;
}

public enum PageShortcutType
{
    Normal = 0,
    Shortcut = 1,
    External = 2,
    Inactive = 3,
}

public class PageData : ContentItemData, ICategorizable
{
    public CategoryList Category { get; set; } = new();
    public PageShortcutType LinkType { get; set; }
    public string? LinkURL { get; set; }
    public string? StaticLinkURL { get; set; }
    public string? ExternalURL { get; set; }
    public bool VisibleInMenu { get; set; } = true;
}

/// <summary>A block: shared (an IContent of its own) or inline in a property.</summary>
public class BlockData : ContentData
{
}

public class MediaData : ContentItemData, IContentMedia
{
    public Blob? BinaryData { get; set; }
    public Uri? BinaryDataContainer { get; set; }
    public Blob? Thumbnail { get; set; }
    public string? MimeType { get; set; }
}

public class ImageData : MediaData, IContentImage { }

public class VideoData : MediaData { }

public class ContentFolder : ContentItemData { }

public class ContentAssetFolder : ContentFolder, IContentAsset
{
    public Guid ContentOwnerID { get; set; }
}
