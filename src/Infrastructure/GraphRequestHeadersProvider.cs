/*
 * Builds the same user, role and deleted content headers for search requests, but decides on
 * expired content per request. Expired content is included only for an authenticated user while
 * the editor search option is on. The option is read through the options monitor on every call, so
 * changing it takes effect without a restart. A wastebasket search sends only the deleted-only
 * flag and ignores includeDeleted.
 */
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;

namespace Dalnonix.Graph.Cms.Infrastructure;

internal class GraphRequestHeadersProvider
{
    private readonly IOptionsMonitor<GraphSearchProviderOptions> _options;

    public GraphRequestHeadersProvider(IOptionsMonitor<GraphSearchProviderOptions> options)
    {
        _options = options;
    }

    public Dictionary<string, string> GetHeaders(string username, IEnumerable<string> roles, bool isAuthenticated, bool isWastebasketSearch = false, bool includeDeleted = false)
    {
        var requestHeaders = new Dictionary<string, string>
        {
            { "cg-username", Uri.EscapeDataString(username) },
            { "cg-roles", string.Join(',', roles.Select(Uri.EscapeDataString)) }
        };

        if (isWastebasketSearch)
        {
            requestHeaders["cg-include-deleted-only"] = "true";
        }
        else
        {
            requestHeaders["cg-include-expired"] = isAuthenticated && _options.CurrentValue.IncludeExpiredContentInEditorSearch ? "true" : "false";
            requestHeaders["cg-include-deleted"] = includeDeleted ? "true" : "false";
            requestHeaders["cg-include-deleted-only"] = "false";
        }

        return requestHeaders;
    }
}
