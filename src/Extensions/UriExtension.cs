/*
 * True for absolute URIs whose authority is not "cms", compared ignoring case; relative URIs give
 * false.
 */
namespace Dalnonix.Graph.Cms.Extensions;

internal static class UriExtension
{
    public static bool IsCustomGraphAuthority(this Uri uri)
    => uri is { IsAbsoluteUri: true } && !uri.Authority.Equals("cms", StringComparison.OrdinalIgnoreCase);
}
