/*
 * Converts a UrlBuilder into a root-relative string or an ApplicationHost, depending on whether it
 * carries an authority part (host and port). A builder without one is returned unchanged by
 * ToRelative and gives null from ToApplicationHost.
 */
using EPiServer;
using EPiServer.Applications;
using EPiServer.Web;

namespace Dalnonix.Graph.Cms.Content.Mapping;

/// <summary>
/// Provides extension methods for converting a <see cref="UrlBuilder"/> to a relative URL or an application host.
/// </summary>
internal static class UrlBuilderExtensions
{
    /// <summary>
    /// Returns the URL path, query and fragment part of the <paramref name="urlBuilder"/>,
    /// i.e. the URL in its root-relative format.
    /// </summary>
    public static string ToRelative(this UrlBuilder urlBuilder)
    {
        if (!urlBuilder.HasAuthorityPart)
        {
            // There is no authority part to remove.
            return urlBuilder;
        }

        // Drops scheme, host and port and keeps the rest escaped. For example, an absolute https
        // address with path /news?id=3#top becomes /news?id=3#top.
        return urlBuilder.Uri.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.UriEscaped);
    }

    /// <summary>
    /// Returns the <see cref="ApplicationHost"/> implied by the <paramref name="urlBuilder"/>.
    /// </summary>
    public static ApplicationHost? ToApplicationHost(this UrlBuilder urlBuilder)
    {
        if (urlBuilder.HasAuthorityPart)
        {
            // StrongAuthority always includes the port, even a default one, so an https address
            // gives host:443.
            return new ApplicationHost(urlBuilder.Uri.GetComponents(UriComponents.StrongAuthority, UriFormat.SafeUnescaped))
            {
                PreferredUrlScheme = urlBuilder.Scheme == Uri.UriSchemeHttps ? UrlScheme.Https : UrlScheme.Http
            };
        }

        return null;
    }
}
