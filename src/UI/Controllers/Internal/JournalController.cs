/*
 * Admin pages for indexing journals: Index shows one indexing job's result by its id, and Stream
 * returns a journal's raw data, or the error message, as plain text.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Graph.Core;
using Dalnonix.Graph.Core.Api.Models;

namespace Dalnonix.Graph.Cms.UI.Controllers.Internal
{
    [Authorize(Policy = "episerver:cmsadmin")]
    internal sealed class JournalController : Controller
    {
        private readonly IContentGraphClient _client;
        public JournalController(IContentGraphClient client) => _client = client;

        /// <summary>
        /// Response caching is disabled so each request fetches the current job result.
        /// </summary>
        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public async Task<ActionResult> Index(string jobId)
        {
            // Without a job id the view renders with no ViewBag data.
            if (string.IsNullOrEmpty(jobId))
            {
                return View();
            }

            var result = await _client.GetIndexingJobResult(jobId);

            ViewBag.JobResult = result.Value;
            ViewBag.JobId = jobId;

            return View();

        }

        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public async Task<string> Stream(string journalId)
        {
            var rawJournal = await _client.GetRawJournalDataAsync(journalId);

            // On anything but success this returns the error's message, or null when the response
            // carries no error.
            return rawJournal.Result == Core.Api.Responses.Result.Success ? rawJournal.Value : rawJournal.Error?.Message;
        }

    }
}
