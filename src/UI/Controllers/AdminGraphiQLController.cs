/*
 * Opens the query service's GraphiQL explorer from the CMS admin menu, for CMS administrators
 * only. Index resolves a fragment carrying the configured single key as auth, plus omit_empty=true
 * when nullability is enabled, against the gateway address, and passes the absolute URL to the
 * shared GraphiQL view as its model.
 */
using EPiServer.Shell.Navigation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Core.Configuration;

namespace Dalnonix.Graph.Cms.UI.Controllers;

/// <summary>
/// Listed under the admin scheduled-jobs area of the global menu.
/// </summary>
[MenuItem("/global/cms/admin/scheduledjobs/graphiql", SortIndex = 26, TextResourceKey = "/dalnonix/contentgraph/menu/graphiql")]
[Authorize(Policy = "episerver:cmsadmin")]
internal sealed class AdminGraphiQLController : Controller
{
    private readonly GraphOptions _options;
    private readonly GraphCmsOptions _graphCmsOptions;

    public AdminGraphiQLController(IOptions<GraphOptions> options, IOptions<GraphCmsOptions> graphCmsOptions)
    {
        _options = options.Value;
        _graphCmsOptions = graphCmsOptions.Value;
    }

    [HttpGet]
    public ActionResult Index()
    {
        var gatewayAddress = _options.GatewayAddress;
        var singleKey = _options.SingleKey;
        var fragment = _graphCmsOptions.EnableNullability
            ? $"app/graphiql?auth={singleKey}&omit_empty=true"
            : $"app/graphiql?auth={singleKey}";

        var uri = new Uri(gatewayAddress, fragment);
        return View("/UI/Views/GraphiQL/Index.cshtml", uri.AbsoluteUri);
    }
}
