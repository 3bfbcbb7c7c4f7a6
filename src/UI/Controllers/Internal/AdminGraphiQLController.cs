/*
 * Admin menu page that renders the GraphiQL view with the address of the gateway's GraphiQL app,
 * passing SingleKey as the auth query parameter.
 */
using EPiServer.Shell.Navigation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.UI;
using Dalnonix.Graph.Core;
using Dalnonix.Graph.Core.Configuration;

namespace Dalnonix.Graph.Cms.UI.Controllers.Internal;

[Authorize(Policy = "episerver:cmsadmin")]
[MenuItem("/global/cms/admin/scheduledjobs/graphiql", TextResourceKey = "/dalnonix/contentgraph/menu/graphiql", SortIndex = 26)]
internal sealed class AdminGraphiQLController : Controller
{
    private readonly ContentGraphConnectionOptions _options;
    public AdminGraphiQLController(IOptions<ContentGraphConnectionOptions> options)
    {
        _options = options.Value;
    }

    [HttpGet]
    public ActionResult Index()
    {
        var baseUrl = _options.GatewayAddress;
        var token = _options.SingleKey;

        var path = $"app/graphiql?auth={token}";

        // The relative path is resolved against GatewayAddress, so a base whose path does not end
        // in a slash loses its last path segment.
        var uri = new System.Uri(baseUrl, path);

        return View("/UI/Views/GraphiQL/Index.cshtml", uri.AbsoluteUri);
    }
}
