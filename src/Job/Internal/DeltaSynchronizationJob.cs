/*
 * Hourly delta synchronization job that runs only after a full synchronization has happened. On a
 * fresh install it returns a waiting message and may schedule the full job to run. Otherwise it
 * derives a start time from the stored state or the full job's last run and caps it by a
 * configured maximum age. It then sends the stored value, that start time and the current UTC time
 * to the delta service under a new journal id.
 */
using EPiServer.DataAbstraction;
using EPiServer.Scheduler;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Logging;

namespace Dalnonix.Graph.Cms.Job.Internal;

[ScheduledJob(
    DisplayName = "Dalnonix Graph Delta Synchronization",
    GUID = JobId,
    Description = "Delta synchronization of content",
    IntervalType = ScheduledIntervalType.Minutes,
    IntervalLength = 60
)]
internal sealed class DeltaSynchronizationJob : ContentIndexingJobBase
{
    public const string JobId = "E652F3BD-F550-40E8-8743-2C39CDA651DA";

    private readonly DeltaSynchronizationJobService _deltaSync;
    private readonly DeltaSynchronizationJobStore _deltaStore;
    private readonly IScheduledJobRepository _scheduledJobRepository;
    private readonly IOptions<GraphCmsOptions> _options;
    private readonly ILogger<DeltaSynchronizationJob> _logger;

    public DeltaSynchronizationJob(
        DeltaSynchronizationJobService deltaSync,
        DeltaSynchronizationJobStore deltaStore,
        IScheduledJobRepository scheduledJobRepository,
        IOptions<GraphCmsOptions> options,
        ILogger<DeltaSynchronizationJob> logger)
    {
        _deltaSync = deltaSync;
        _deltaStore = deltaStore;
        _scheduledJobRepository = scheduledJobRepository;
        _options = options;
        _logger = logger;
    }

    protected override async Task<string> ExecuteAsync()
    {
        // The full synchronization job must be registered; without it the run throws instead of
        // syncing.
        var fullSyncJob = GetJob(ContentIndexingJob.JobId) ?? throw new InvalidOperationException("Could not load 'Dalnonix Graph Full Synchronization' job.");
        var (since, endOn) = _deltaStore.LoadState();

        // A zero value, no stored end time and a full job that has never run together mean no
        // synchronization has ever completed.
        if (since == 0 && endOn == DateTime.MinValue && fullSyncJob.LastExecution == DateTime.MinValue)
        {
            if (ShouldForceFullSyncBootstrap(fullSyncJob.IsRunning, fullSyncJob.NextExecution, _options.Value.IndexingEnabled))
            {
                // Nobody started 'Dalnonix Graph Full Synchronization' job.
                // Ensure it gets auto started on the next CMS app start.
                fullSyncJob.NextExecution = DateTime.Now.AddHours(-1);
                // The change is persisted so the full job's overdue next execution survives until
                // the scheduler picks it up.
                _scheduledJobRepository.Save(fullSyncJob);
            }

            // Delta synchronization is disabled until we get at least one successful full synchronization.
            return "Canceled. Waiting for 'Dalnonix Graph Full Synchronization' job to finish.";
        }

        string journalId = Guid.NewGuid().ToString();
        using var loggerScope = _logger.BeginDeltaIndexingScope(journalId);

        // With no stored end time, the window begins at the full job's last execution.
        if (endOn == DateTime.MinValue)
        {
            endOn = fullSyncJob.LastExecution;
        }

        var now = DateTime.UtcNow;
        var maxAge = _options.Value.DeltaSyncActivitiesMaxAge;
        // The window never reaches back further than the configured maximum age. With a 7 day
        // maximum, an end time 10 days old becomes now minus 7 days, while one 2 hours old is used
        // as it is.
        var fromTime = (now - endOn) > maxAge ? now - maxAge : endOn;

        return await _deltaSync.ExecuteAsync(journalId, since, fromTime, now, OnStatusChanged, CancellationTokenSource.Token);
    }

    // If the next execution is not set and the full indexing is in progress,
    // then the DalnonixFrontEndCmsSynchronizationInitializationModule will reschedule the full indexing job.
    internal static bool ShouldForceFullSyncBootstrap(bool isFullSyncRunning, DateTime nextExecution, bool indexingEnabled)
        => indexingEnabled && !isFullSyncRunning && nextExecution == DateTime.MinValue;

    private ScheduledJob? GetJob(string jobId) => _scheduledJobRepository.Get(Guid.Parse(jobId));
}
