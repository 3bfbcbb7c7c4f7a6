/*
 * Admin page and JSON endpoints for Smooth Rebuild and for the account reset. Each action hands
 * the change to SmoothRebuildService and returns the resulting state in one shape, so the page can
 * redraw from any response. The reset is refused while the current state reports it as blocked.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using EPiServer.Framework.Localization;
using EPiServer.Framework.Modules;
using EPiServer.Shell.Navigation;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Dalnonix.Graph.Cms.SmoothRebuild;
using Dalnonix.Graph.Cms.UI.Models;

namespace Dalnonix.Graph.Cms.UI.Controllers;

[Authorize(Policy = "episerver:cmsadmin")]
[MenuItem("/global/cms/admin/scheduledjobs/smoothrebuild", TextResourceKey = "/dalnonix/contentgraph/menu/smoothrebuild", SortIndex = 25)]
internal sealed class SmoothRebuildController : Controller
{
    /// <summary>
    /// Web defaults give camelCase property names, and the converter writes enums as camelCase
    /// strings instead of numbers, so Status arrives as text.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly SmoothRebuildService _smoothRebuild;
    private readonly LocalizationService _localizationService;
    private readonly IModuleResourceResolver _moduleResourceResolver;

    public SmoothRebuildController(SmoothRebuildService smoothRebuild, LocalizationService localizationService, IModuleResourceResolver moduleResourceResolver)
    {
        this._smoothRebuild = smoothRebuild;
        this._localizationService = localizationService;
        this._moduleResourceResolver = moduleResourceResolver;
    }

    [HttpGet]
    public ActionResult Index()
    {
        var viewModel = new SmoothRebuildViewModel
        {
            ModuleUrl = this._moduleResourceResolver.ResolvePath("Graph", ""),
        };

        return this.View("Index", viewModel);
    }

    [HttpGet]
    public JsonResult GetCurrentState()
    {
        var state = this._smoothRebuild.GetCurrentState();

        return this.Json(ToStateResponse(state), SerializerOptions);
    }

    [HttpPost]
    public JsonResult Start()
    {
        var state = this._smoothRebuild.Start();

        return this.Json(ToStateResponse(state), SerializerOptions);
    }

    [HttpPost]
    public JsonResult Stop()
    {
        var state = this._smoothRebuild.Stop();

        return this.Json(ToStateResponse(state), SerializerOptions);
    }

    [HttpPost]
    public async Task<JsonResult> Commit(CancellationToken cancellationToken = default)
    {
        var state = await this._smoothRebuild.CommitAsync(cancellationToken);

        return this.Json(ToStateResponse(state), SerializerOptions);
    }

    [HttpPost]
    public JsonResult Abandon()
    {
        var state = this._smoothRebuild.Abandon();

        return this.Json(ToStateResponse(state), SerializerOptions);
    }

    [HttpPost]
    public async Task<JsonResult> Revert(CancellationToken cancellationToken = default)
    {
        var state = await this._smoothRebuild.RevertAsync(cancellationToken);

        return this.Json(ToStateResponse(state), SerializerOptions);
    }

    [HttpPut]
    public async Task<ActionResult> ResetAccount(CancellationToken cancellationToken = default)
    {
        var state = this._smoothRebuild.GetCurrentState();
        // The property pattern does not match a null state, so the reset goes ahead when there is
        // no state.
        if (state is { IsResetBlocked: true })
        {
            // Answers 409 with a problem body whose title is the localized text, falling back to
            // the English default when the resource key is missing.
            return this.Problem(
                statusCode: StatusCodes.Status409Conflict,
                title: this._localizationService.GetString("/dalnonix/contentgraph/smoothrebuild/resetdisabledmessage", "Account reset is not available while a Smooth Rebuild is active. Stop the rebuild first to enable reset."));
        }

        var operationId = await this._smoothRebuild.ResetAccountAsync(cancellationToken);

        // The operation id returned by the service is sent in the message field.
        return this.Json(new { message = operationId }, SerializerOptions);
    }

    /// <summary>
    /// Copies the state's fields one to one; property names become camelCase through
    /// SerializerOptions, and isEnabled is always true.
    /// </summary>
    private static object ToStateResponse(SmoothRebuildState state)
        => new
        {
            Status = state.Status,
            StatusMessage = state.StatusMessage,
            StartedAt = state.StartedAt,
            StoppedAt = state.StoppedAt,
            StartedDeltaSyncAt = state.StartedDeltaSyncAt,
            CommittedAt = state.CommittedAt,
            AbandonedAt = state.AbandonedAt,
            RevertedAt = state.RevertedAt,
            StartedBy = state.StartedBy,
            StoppedBy = state.StoppedBy,
            CommittedBy = state.CommittedBy,
            AbandonedBy = state.AbandonedBy,
            RevertedBy = state.RevertedBy,
            IsActive = state.IsActive,
            isEnabled = true,
        };
}
