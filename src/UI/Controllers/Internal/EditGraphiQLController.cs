/*
 * Gives editors the same GraphiQL page as the admin controller, built the same way from
 * GatewayAddress and SingleKey, under the cmsedit policy and with no menu entry.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.UI;
using Dalnonix.Graph.Core;
using Dalnonix.Graph.Core.Configuration;

namespace Dalnonix.Graph.Cms.UI.Controllers.Internal;

[Authorize(Policy = "episerver:cmsedit")]
internal sealed class EditGraphiQLController : Controller
{
    private readonly ContentGraphConnectionOptions _options;
    public EditGraphiQLController(IOptions<ContentGraphConnectionOptions> options)
    {
        _options = options.Value;
    }

    [HttpGet]
    public ActionResult Index()
    {
        var baseUrl = _options.GatewayAddress;
        var token = _options.SingleKey;

        var path = $"app/graphiql?auth={token}";

        // Relative resolution drops the last path segment of GatewayAddress unless that path ends
        // with a slash.
        var uri = new System.Uri(baseUrl, path);

        return View("/UI/Views/GraphiQL/Index.cshtml", uri.AbsoluteUri);
    }
}
