/*
 * Admin REST store, registered as "journal", that looks up indexing job results and raw journal
 * text through the sync client and wraps each answer in a fixed JSON shape. Failures the client
 * reports come back in the response body with their message rather than as HTTP error codes, so
 * the page reads the same fields either way.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using Dalnonix.Cms.Logging;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;

namespace Dalnonix.Graph.Cms.UI.Controllers;

[Authorize(Policy = "episerver:cmsadmin")]
[EPiServer.Shell.Services.Rest.RestStore("journal")]
internal sealed class JournalStore : EPiServer.Shell.Services.Rest.RestControllerBase
{
    private readonly ISyncClient _client;
    private readonly ILogger<JournalStore> _logger;

    public JournalStore(ISyncClient client, ILogger<JournalStore> logger)
    {
        this._client = client;
        this._logger = logger;
    }

    [HttpGet]
    public async Task<EPiServer.Shell.Services.Rest.RestResult> GetJobResult(string jobId, CancellationToken cancellationToken = default)
    {
        // A missing job id is not treated as an error: it yields the empty shape with status 0 and
        // makes no call to the service.
        if (string.IsNullOrEmpty(jobId))
        {
            return this.Rest(new { id = (string)null, details = (object)null, error = (string)null, status = 0 });
        }

        var jobResult = await this._client.GetIndexingJobResult(jobId, cancellationToken);
        // Only Error is treated as an error; any other result falls through to the success shape
        // below.
        if (jobResult.Result == Result.Error)
        {
            var failureMessage = jobResult.Error?.Message ?? "Unknown error from journal service";
            // The job id and message are escaped only for the log; the caller gets the unescaped
            // message. A missing error status is reported as 0.
            this._logger.JobResultLookupFailed(Dalnonix.Cms.Logging.LogSanitizer.Escape(jobId), jobResult.Error?.Status ?? 0, Dalnonix.Cms.Logging.LogSanitizer.Escape(failureMessage));
            return this.Rest(new { id = (string)null, details = (object)null, error = failureMessage, status = jobResult.Error?.Status ?? 0 });
        }

        var resultItem = jobResult.Value;
        return this.Rest(new
        {
            id = resultItem?.Id,
            details = resultItem?.Details?.Select(d => new
            {
                journalId = d.JournalId,
                status = d.Status.ToString(),
            }),
            error = (string)null,
            status = 0,
        });
    }

    [HttpGet]
    /// <summary>
    /// Gets raw journal data as text stream from the CMS internal journal service
    /// </summary>
    /// <param name="journalId">The journal ID to stream</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Text stream containing all journal data</returns>
    public async Task<EPiServer.Shell.Services.Rest.RestResult> GetJournalStream(string journalId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(journalId))
        {
            return this.Rest(new { ok = false, data = (string)null, error = "journalId is required" });
        }

        var response = await this._client.GetRawJournalDataAsync(journalId, cancellationToken);

        // ok is true only for Ok, data is set only for Ok and error only for Error, so any other
        // result gives ok false with neither data nor error.
        var success = response.Result == Result.Ok;
        var data = response.Result == Result.Ok ? response.Value : null;
        var message = response.Result == Result.Error
            ? (response.Error?.Message ?? "Unknown error from journal service")
            : null;

        return this.Rest(new
        {
            ok = success,
            data,
            error = message
        });
    }
}
