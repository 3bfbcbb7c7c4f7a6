/*
 * Full synchronization job that, for each run, creates a new GUID journal id and opens a logging
 * scope tagged with it for the whole run. It then hands the id, the base job's status callback and
 * its cancellation token to the content indexing service and returns the service's text as the job
 * result.
 */
using EPiServer.Scheduler;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.Logging;

namespace Dalnonix.Graph.Cms.Job.Internal;

[ScheduledJob(
    DisplayName = "Dalnonix Graph Full Synchronization",
    GUID = JobId,
    Description = "Full synchronization of all content and content types")]
internal sealed class ContentIndexingJob : ContentIndexingJobBase
{
    public const string JobId = "A0C70789-4E1F-476C-885B-41984DB82C44";
    private readonly ContentIndexingJobService _contentIndexing;
    private readonly ILogger<ContentIndexingJob> _logger;

    public ContentIndexingJob(ContentIndexingJobService contentIndexing, ILogger<ContentIndexingJob> logger)
    {
        _contentIndexing = contentIndexing;
        _logger = logger;
    }

    protected override async Task<string> ExecuteAsync()
    {
        string journalId = Guid.NewGuid().ToString();
        using var loggerScope = _logger.BeginFullIndexingScope(journalId);
        return await _contentIndexing.ExecuteAsync(journalId, OnStatusChanged, CancellationTokenSource.Token);
    }
}
