/*
 * Shows the query service's portal page for the configured instance to users who pass the CMS edit
 * policy, but only when the availability checker reports it available for the current request. The
 * filter runs before the action and answers 404 otherwise; the controller then builds the portal
 * address and its origin for the view.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.UI.Models;
using Dalnonix.Graph.Core.Configuration;

namespace Dalnonix.Graph.Cms.UI.Controllers;

internal sealed class GraphPortalActionFilterAttribute : ActionFilterAttribute
{
    public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Attributes cannot take constructor dependencies, so the checker is resolved from the
        // request's services on every call.
        var checker = context.HttpContext.RequestServices.GetRequiredService<IGraphPortalAvailabilityChecker>();
        if (!await checker.IsAvailableAsync(context.HttpContext, context.HttpContext.RequestAborted))
        {
            context.Result = new NotFoundResult();
            return;
        }

        await base.OnActionExecutionAsync(context, next);
    }
}

[Authorize(Policy = "episerver:cmsedit")]
[GraphPortalActionFilter]
internal sealed class GraphPortalController : Controller
{
    private readonly IOptions<GraphOptions> _options;

    public GraphPortalController(IOptions<GraphOptions> options)
    {
        _options = options;
    }

    [HttpGet]
    public ActionResult Index()
    {
        var graphOptions = _options.Value;
        var uri = new Uri(graphOptions.GatewayAddress, $"portal/{graphOptions.InstanceId}");

        var viewModel = new GraphPortalViewModel
        {
            PortalUrl = uri.AbsoluteUri,
            PortalOrigin = uri.GetLeftPart(UriPartial.Authority)
        };

        return View("/UI/Views/GraphPortal/Index.cshtml", viewModel);
    }
}
