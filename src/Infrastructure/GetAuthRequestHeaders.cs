/*
 * Builds the request headers for the search service from a user name and roles, plus flags for
 * deleted content. The name and each role are URI-escaped before the roles are comma-joined, so
 * ["Web Editors", "A,B"] becomes "Web%20Editors,A%2CB". Asking for deleted content only overrides
 * includeDeleted and sends just that flag, while other requests always exclude expired content.
 */
namespace Dalnonix.Graph.Cms.Infrastructure;

internal class GetAuthRequestHeaders
{
    public static Dictionary<string, string> GetCustomRequestHeaders(
        string username,
        IEnumerable<string> roles,
        bool includeDeleted = false,
        bool includeDeletedOnly = false)
    {
        var requestHeaders = new Dictionary<string, string>
        {
            { "cg-username", Uri.EscapeDataString(username) },
            { "cg-roles", string.Join(',', roles.Select(Uri.EscapeDataString)) }
        };

        if (includeDeletedOnly)
        {
            requestHeaders["cg-include-deleted-only"] = "true";
        }
        else
        {
            requestHeaders["cg-include-expired"] = "false";
            requestHeaders["cg-include-deleted"] = includeDeleted ? "true" : "false";
            requestHeaders["cg-include-deleted-only"] = "false";
        }

        return requestHeaders;
    }
}
