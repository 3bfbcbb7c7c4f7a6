/*
 * Serves the admin page for viewing sync journals: both GET actions render the same Index view,
 * filled with the Graph module's base path and the ids taken from the query string.
 */
using EPiServer.Framework.Modules;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Dalnonix.Graph.Cms.UI.Models;

namespace Dalnonix.Graph.Cms.UI.Controllers;

[Authorize(Policy = "episerver:cmsadmin")]
internal sealed class JournalController : Controller
{
    private readonly IModuleResourceResolver _moduleResourceResolver;

    public JournalController(IModuleResourceResolver moduleResourceResolver)
    {
        this._moduleResourceResolver = moduleResourceResolver;
    }

    [HttpGet]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)] //to prevent browser from cache
    public ViewResult Index([FromQuery] string jobId, [FromQuery] string journalId) => this.JournalView(jobId, journalId);

    [HttpGet]
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)] //to prevent browser from cache
    public ViewResult Stream([FromQuery] string journalId) => this.JournalView(null, journalId);

    private ViewResult JournalView(string jobId, string journalId)
    {
        var viewModel = new JournalViewModel
        {
            ModuleUrl = this._moduleResourceResolver.ResolvePath("Graph", ""),
            JobId = jobId,
            JournalId = journalId
        };
        return this.View("Index", viewModel);
    }
}
