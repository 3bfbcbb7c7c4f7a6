/*
 * Shared scheme and authority string constants for content URIs, kept in one place.
 */
namespace Dalnonix.Graph.Cms.Content.Models;

internal static class UriScheme
{
    public const string Cms = "cms";

    public const string ContentAuthority = "content";
}
