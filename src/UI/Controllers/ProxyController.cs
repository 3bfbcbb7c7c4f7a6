/*
 * Forwards a search query posted by a CMS user to the Graph client, adding headers built from that
 * user's name and roles, and streams the JSON answer straight back into the response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Cms.UserInfo;
using Dalnonix.Graph.Core.Client;

namespace Dalnonix.Graph.Cms.UI.Controllers;

[Authorize(Policy = "ProxyAuthorizationPolicy")]
internal sealed class ProxyController : Controller
{
    private IGraphClient _client;
    private Infrastructure.GraphRequestHeadersProvider _graphRequestHeadersProvider;
    private readonly IUserInfo _userInfo;

    public ProxyController(
        UserInfo.IUserInfoResolver userInfoResolver,
        IGraphClient client,
        Infrastructure.GraphRequestHeadersProvider graphRequestHeadersProvider)
    {
        this._client = client;
        this._graphRequestHeadersProvider = graphRequestHeadersProvider;

        // The user is resolved once, when the controller is built, and reused by Query.
        this._userInfo = userInfoResolver.GetUserInfo();
    }

    [HttpPost]
    public async Task Query(CancellationToken cancellationToken)
    {
        // The headers carry the user's name and roles; the request body is handed on as the query
        // without being read here.
        IDictionary<string, string> headers = _graphRequestHeadersProvider.GetHeaders(_userInfo.UserName, _userInfo.Roles, isAuthenticated: true, false, false);

        try
        {
            await using var resp = await _client.QueryAsync(Request.Body, headers, cancellationToken);
            Response.ContentType = "application/json";
            await resp.CopyToAsync(HttpContext.Response.Body, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is caught: the caller then gets 400 with the exception
            // message as plain text.
            Response.ContentType = "application/text";
            Response.StatusCode = 400;
            await Response.WriteAsync(ex.Message, cancellationToken);
        }
    }
}
