/*
 * Stands in for the host's API: EPiServer.IContentLoader and EPiServer.IContentRepository, the
 * host's read access to content, and the references between content items.
 */
using System.Globalization;
using EPiServer.Core;

namespace EPiServer;

public interface IContentLoader
{
    T Get<T>(ContentReference contentLink) where T : IContentData;
    bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
    bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData;
    bool TryGet<T>(ContentReference contentLink, LoaderOptions settings, out T content) where T : IContentData;
    bool TryGet<T>(Guid contentGuid, out T content) where T : IContentData;
    bool TryGet<T>(Guid contentGuid, CultureInfo language, out T content) where T : IContentData;
    bool TryGet<T>(Guid contentGuid, LoaderOptions settings, out T content) where T : IContentData;
    IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, CultureInfo language);
    IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LoaderOptions settings);
    IEnumerable<T> GetChildren<T>(ContentReference contentLink, LoaderOptions settings) where T : IContentData;
    IEnumerable<IContent> GetAncestors(ContentReference contentLink);
    IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
}

public interface IContentRepository : IContentLoader
{
    /// <summary>The languages content exists in, across the site.</summary>
    IEnumerable<CultureInfo> ListLanguageBranches();

    /// <summary>What refers to the content (and to its descendants, when includeDescendents is set).</summary>
    IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDescendents);
}

/// <summary>One reference from a property of the owner content to the referenced content.</summary>
public class ReferenceInformation
{
    public ContentReference OwnerID { get; set; } = ContentReference.EmptyReference;
    public ContentReference ReferencedID { get; set; } = ContentReference.EmptyReference;
    public int? PropertyDefinitionID { get; set; }
    public ReferenceType ReferenceType { get; set; }
}

public enum ReferenceType
{
    Links = 0,
    Asset = 1,
    Name = 2,
    Reserved = 3,
    LinkOrAsset = 4,
}
