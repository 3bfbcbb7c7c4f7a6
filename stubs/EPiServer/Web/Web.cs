/*
 * Stands in for the host's API: EPiServer.Web, permanent links (content addressed by GUID, as
 * "~/link/{guid}" URLs) and the arguments of URL resolution.
 */
using EPiServer.Core;

namespace EPiServer.Web;

/// <summary>Maps content between its GUID and its content link.</summary>
public interface IPermanentLinkMapper
{
    PermanentLinkMap? Find(Guid guid);

    PermanentLinkMap? Find(ContentReference contentReference);

    IEnumerable<PermanentLinkMap> Find(IEnumerable<Guid> guids);

    IEnumerable<PermanentLinkMap> Find(IEnumerable<ContentReference> contentReferences);
}

public class PermanentLinkMap(Guid guid, ContentReference contentReference)
{
    public Guid Guid { get; } = guid;

    public ContentReference ContentReference { get; } = contentReference;
}

public static class PermanentLinkUtility
{
    /// <summary>The GUID in a permanent link such as "~/link/{guid}.aspx?lang=en"; Guid.Empty when the URL holds none.</summary>
    public static Guid GetGuid(string url)
    {
        var start = url.IndexOf("/link/", StringComparison.OrdinalIgnoreCase);
        if (start < 0 || url.Length < start + 6 + 32)
        {
            return Guid.Empty;
        }

        return Guid.TryParseExact(url.AsSpan(start + 6, 32), "N", out var guid) ? guid : Guid.Empty;
    }
}

public enum ContextMode
{
    Undefined,
    Default
}

/// <summary>How a content URL is built.</summary>
public class VirtualPathArguments
{
    public ContextMode ContextMode { get; set; }

    /// <summary>Builds the path from the content's ancestors even where a shorter route exists.</summary>
    public bool ForceHierarchical { get; set; }

    /// <summary>Gives no URL for content without a template to render it.</summary>
    public bool ValidateTemplate { get; set; } = true;
}
