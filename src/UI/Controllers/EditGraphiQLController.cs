/*
 * Serves the same GraphiQL explorer to users who pass the CMS edit policy, with no menu entry of
 * its own. It resolves a fragment carrying the single key as auth, plus omit_empty=true when
 * nullability is enabled, against the gateway address and hands the absolute URL to the shared
 * GraphiQL view.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Core.Configuration;

namespace Dalnonix.Graph.Cms.UI.Controllers;

[Authorize(Policy = "episerver:cmsedit")]
internal sealed class EditGraphiQLController : Controller
{
    private readonly GraphOptions _options;
    private readonly GraphCmsOptions _graphCmsOptions;

    public EditGraphiQLController(IOptions<GraphOptions> options, IOptions<GraphCmsOptions> graphCmsOptions)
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
