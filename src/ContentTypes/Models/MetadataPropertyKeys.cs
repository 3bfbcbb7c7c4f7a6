/*
 * String keys for the metadata and reserved fields written alongside indexed content. They fall
 * into three groups: top-level underscore-prefixed names, key and value attribute names, and
 * metadata section keys. Using these constants instead of literals keeps every writer and reader
 * on one spelling of each field.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class MetadataPropertyKeys
{
    public const string TypeName = "__typename";

    public const string Metadata = "_metadata";

    /// <summary>
    /// The member name Acl differs from its stored key, so trace usages by member name, not by the
    /// string.
    /// </summary>
    public const string Acl = "_rbac";

    // Metadata attribute
    public const string Key = "key";

    public const string Value = "value";

    // Metadata section keys
    public const string Locale = "locale";

    public const string FallbackForLocale = "fallbackForLocale";

    public const string Locales = "locales";

    public const string Version = "version";

    public const string Types = "types";

    public const string Name = "name";

    public const string Component = "component";

    public const string DisplayName = "displayName";

    public const string DisplayTemplateKey = "displayTemplateKey";

    public const string NodeType = "nodeType";

    public const string DisplaySettings = "displaySettings";

    public const string Published = "published";

    public const string Expired = "expired";

    public const string Status = "status";

    public const string Changeset = "changeset";

    public const string DelayedPublishUntil = "delayedPublishUntil";

    public const string Container = "container";

    public const string Owner = "owner";

    public const string Path = "path";

    public const string RouteSegment = "routeSegment";

    public const string LastModified = "lastModified";

    public const string LastModifiedBy = "lastModifiedBy";

    public const string LayoutType = "layoutType";

    public const string Created = "created";

    public const string CreatedBy = "createdBy";

    public const string Url = "url";

    public const string Categories = "categories";

    public const string MimeType = "mimeType";

    public const string Thumbnail = "thumbnail";

    /// <summary>
    /// Stored under the plain key content, not extractedData, so the member name never appears in
    /// the written output.
    /// </summary>
    public const string ExtractedData = "content";

    public const string Composition = "composition";

    public const string SortOrder = "sortOrder";

    public const string Variation = "variation";

    public const string FileSize = "fileSize";

    public const string Width = "width";

    public const string Height = "height";

    public const string Type = "type";

    /// <summary>
    /// Carries the underscore prefix shared with Metadata and Acl, unlike the plain section keys
    /// listed above it.
    /// </summary>
    public const string PageMetadata = "_pageMetadata";

    public const string VisibleInMenu = "visibleInMenu";
}
