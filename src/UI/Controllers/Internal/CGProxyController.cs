/*
 * Forwards the raw POST body of a GraphQL query to the graph service with headers built from the
 * caller's user name and roles, and streams the reply back as JSON. An HttpRequestException
 * becomes a 400 response whose text body is the exception message.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Cms.UI;
using Dalnonix.Graph.Cms.UserInfo;
using Dalnonix.Graph.Core;

namespace Dalnonix.Graph.Cms.UI.Controllers.Internal;

[Authorize(Policy = "CGProxyAuthPolicy")]
internal sealed class CGProxyController : Controller
{
    private readonly ICGUserInfo _userInfo;
    private readonly IGraphQLClientFactory _graphQLClientFactory;

    public CGProxyController(
        ICGUserInfoResolver userInfoResolver,
        IGraphQLClientFactory graphQLClientFactory)
    {
        // User info is resolved once per controller instance, that is, once per request.
        _userInfo = userInfoResolver.GetUserInfo();
        _graphQLClientFactory = graphQLClientFactory;
    }

    [HttpPost]
    public async Task Query(CancellationToken cancellationToken)
    {
        var client = _graphQLClientFactory.CreateClient();

        var requestHeaders = GetAuthRequestHeaders.GetCustomRequestHeaders(_userInfo.UserName, _userInfo.Roles);
        try
        {
            await using var result = await client.QueryAsync(Request.Body, requestHeaders, cancellationToken);

            Response.ContentType = "application/json";
            // The reply stream is copied as-is, without parsing or buffering the whole body.
            await result.CopyToAsync(HttpContext.Response.Body, cancellationToken);
        }
        catch (HttpRequestException e)
        {
            Response.ContentType = "application/text";
            Response.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
            await Response.WriteAsync(e.Message, cancellationToken);
        }

    }
}
