/*
 * Stands in for the host's API: EPiServer.Web.Routing, content URLs (resolving content to URLs and
 * back, edit-view links), the routing options, the names of routing query parameters, and the
 * loader of a content item's ancestors.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.Shell;

namespace EPiServer.Web.Routing;

public interface IUrlResolver
{
    /// <summary>The URL of the content in <paramref name="language"/>; null when it has none.</summary>
    string? GetUrl(ContentReference contentLink, string? language, VirtualPathArguments virtualPathArguments);

    /// <summary>The content the URL routes to; null when it routes to none.</summary>
    IContent? Route(UrlBuilder url);
}

public class RoutingOptions
{
    /// <summary>Host name media is served from, when not the site's own.</summary>
    public string? MediaHost { get; set; }

    /// <summary>Base URL for media of sites that have no media host.</summary>
    public Uri? FallbackMediaHost { get; set; }
}

public static class RoutingConstants
{
    public const string LanguageQueryParameter = "lang";

    /// <summary>Query parameter carrying the part of a link's path after the content's own URL.</summary>
    public const string RemainingPathParameter = "remainingPath";
}

public class EditUrlArguments
{
    public CultureInfo? Language { get; set; }
}

/// <summary>Builds links into the editing UI.</summary>
public class EditUrlResolver
{
    public virtual string GetEditViewUrl(ContentReference contentLink, EditUrlArguments arguments)
    {
        var language = arguments.Language is null ? string.Empty : $"&{RoutingConstants.LanguageQueryParameter}={arguments.Language.Name}";
        return $"{Paths.ProtectedRootPath}CMS/?content={contentLink}{language}";
    }
}

public enum AncestorLoaderRule
{
    Default,

    /// <summary>From an asset folder, the walk goes on at the content that owns the folder.</summary>
    ContentAssetAware
}

public class AncestorReferencesLoader(IContentLoader contentLoader)
{
    public virtual IEnumerable<ContentReference> GetAncestors(ContentReference contentLink) =>
        GetAncestors(contentLink, AncestorLoaderRule.Default);

    /// <summary>The ancestors of the content, its parent first and the root last.</summary>
    public virtual IEnumerable<ContentReference> GetAncestors(ContentReference contentLink, AncestorLoaderRule rule)
    {
        var ancestors = new List<ContentReference>();
        for (var current = contentLink; contentLoader.TryGet(current, out IContent content);)
        {
            var next = rule == AncestorLoaderRule.ContentAssetAware
                && content is IContentAsset { ContentOwnerID: var owner } && owner != Guid.Empty
                && contentLoader.TryGet(owner, out IContent ownerContent)
                    ? ownerContent.ContentLink
                    : content.ParentLink;
            if (ContentReference.IsNullOrEmpty(next) || ancestors.Any(a => a.CompareToIgnoreWorkID(next)))
            {
                break;
            }

            current = next.ToReferenceWithoutVersion();
            ancestors.Add(current);
        }

        return ancestors;
    }
}
