/*
 * Serves the admin pages that drive a smooth rebuild of the index, delegating every state change
 * to SmoothRebuildService. Each page action first calls EvaluateFeature; when the
 * smooth_rebuild_enabled flag is off, that call's Index view with an empty state replaces the
 * action's own result. Start leads to the Syncing view, while Stop, Accept, Abandon and Revert
 * lead back to Index with the state the service returns. GetCurrentState gives the same state as
 * JSON, and ResetAccount returns the service's string directly.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Cms.FeatureManagement;
using EPiServer.Shell.Navigation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Graph.Cms.SmoothRebuild;

namespace Dalnonix.ContentGraph.Cms.Controllers;

[Authorize(Policy = "episerver:cmsadmin")]
[MenuItem("/global/cms/admin/scheduledjobs/smoothrebuild" , TextResourceKey = "/dalnonix/contentgraph/menu/smoothrebuild", SortIndex = 25)]
internal sealed class SmoothRebuildController : Controller
{
    private readonly SmoothRebuildService _smoothRebuild;
    private readonly IFeatureEvaluator _featureEvaluator;

    public SmoothRebuildController(SmoothRebuildService smoothRebuild, IFeatureEvaluator featureEvaluator)
    {
        _smoothRebuild = smoothRebuild;
        _featureEvaluator = featureEvaluator;
    }

    [HttpGet]
    public async Task<ActionResult> Index(bool syncing, CancellationToken cancellationToken)
    {
        var featureEvaluation = await EvaluateFeature(cancellationToken);
        // A non-null result means the feature is off and is returned unchanged, so the service is
        // never touched.
        if (featureEvaluation is not null)
        {
            return featureEvaluation;
        }

        var state = _smoothRebuild.GetCurrentState();
        if (state.IsActive || syncing)
        {
            return View("Syncing", state);
        }

        return View(state);
    }

    [HttpGet]
    public async Task<ActionResult> Syncing(CancellationToken cancellationToken = default)
    {
        var featureEvaluation = await EvaluateFeature(cancellationToken);
        if (featureEvaluation is not null)
        {
            return featureEvaluation;
        }

        var state = _smoothRebuild.GetCurrentState();

        return View(state);
    }

    [HttpPost]
    public async Task<ActionResult> Start(CancellationToken cancellationToken = default)
    {
        var featureEvaluation = await EvaluateFeature(cancellationToken);
        if (featureEvaluation is not null)
        {
            return featureEvaluation;
        }

        // The state returned after starting is rendered in Syncing even if the rebuild has not yet
        // reported itself active.
        var state = await _smoothRebuild.StartAsync(cancellationToken);

        return View("Syncing", state);
    }

    [HttpPost]
    public async Task<ActionResult> Stop(CancellationToken cancellationToken = default)
    {
        var featureEvaluation = await EvaluateFeature(cancellationToken);
        if (featureEvaluation is not null)
        {
            return featureEvaluation;
        }

        // Stop is the only transition the service runs synchronously.
        var state = _smoothRebuild.Stop();

        return View("Index", state);
    }

    [HttpPost]
    public async Task<ActionResult> Accept(CancellationToken cancellationToken = default)
    {
        var featureEvaluation = await EvaluateFeature(cancellationToken);
        if (featureEvaluation is not null)
        {
            return featureEvaluation;
        }

        var state = await _smoothRebuild.AcceptAsync(cancellationToken);

        return View("Index", state);
    }

    [HttpPost]
    public async Task<ActionResult> Abandon(CancellationToken cancellationToken = default)
    {
        var featureEvaluation = await EvaluateFeature(cancellationToken);
        if (featureEvaluation is not null)
        {
            return featureEvaluation;
        }

        var state = await _smoothRebuild.AbandonAsync(cancellationToken);

        return View("Index", state);
    }

    [HttpPost]
    public async Task<ActionResult> Revert(CancellationToken cancellationToken = default)
    {
        var featureEvaluation = await EvaluateFeature(cancellationToken);
        if (featureEvaluation is not null)
        {
            return featureEvaluation;
        }

        var state = await _smoothRebuild.RevertAsync(cancellationToken);

        return View("Index", state);
    }

    [HttpPut]
    public async Task<string> ResetAccount(CancellationToken cancellationToken = default)
    {
        return await _smoothRebuild.ResetAccountAsync(cancellationToken);
    }

    [HttpGet]
    public string GetCurrentState() =>
        JsonSerializer.Serialize(_smoothRebuild.GetCurrentState(), SerializerOptions);

    /// <summary>
    /// Returns null when the flag is on and an Index view with a fresh SmoothRebuildState when it
    /// is off; either way it sets ViewData["IsEnabled"] for the view the action renders next.
    /// </summary>
    private async Task<ActionResult> EvaluateFeature(CancellationToken cancellationToken = default)
    {
        var isFeatureEnabled = await _featureEvaluator.IsEnabledAsync("smooth_rebuild_enabled", cancellationToken);
        if (isFeatureEnabled)
        {
            ViewData["IsEnabled"] = true;
            return default;
        }
            
        ViewData["IsEnabled"] = false;
        return View("Index", new SmoothRebuildState());
    }
    
    /// <summary>
    /// Created once and shared by every request.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)}
    };
}
