/*
 * A hidden scheduled job, disabled by default, that holds the services a smooth rebuild needs and
 * can release its rebuild slot when the work stops. The constructor only stores the injected
 * dependencies. TryAbandonSlotAsync asks the smooth-rebuild client to abandon the slot and, only
 * when that succeeds, purges the default content types with their operation id reset. Every
 * failure is logged as a warning instead of thrown, so this cleanup never breaks the caller.
 */
using EPiServer.DataAbstraction;
using EPiServer.Scheduler;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.SmoothRebuild;

namespace Dalnonix.Graph.Cms.Job;

[ScheduledJob(
    GUID = JobId,
    DisplayName = "Dalnonix Graph Smooth Rebuild Synchronization",
    IntervalLength = 60,
    IntervalType = ScheduledIntervalType.Months,
    Hidden = true,
    DefaultEnabled = false,
    Restartable = true
)]
internal sealed partial class SmoothRebuildJob : ContentIndexingJobBase
{
    /// <summary>
    /// Used as the scheduler GUID in the attribute, so the job keeps one fixed identity across
    /// restarts.
    /// </summary>
    public const string JobId = "1EAC9A34-F89C-44B4-865F-BCBF7B2ABA95";

    private readonly IScheduledJobRepository _scheduledJobRepository;
    private readonly ISmoothRebuildClient _smoothRebuildClient;
    private readonly ISyncClient _syncClient;
    private readonly SmoothRebuildService _smoothRebuildService;
    private readonly ContentIndexingJobService _contentIndexingService;
    private readonly DeltaSynchronizationJobService _deltaSynchronizationService;
    private readonly IOptionsMonitor<GraphCmsOptions> _graphOptions;
    private readonly IHostApplicationLifetime _appLifetime;
    private readonly ILogger<SmoothRebuildJob> _logger;

    public SmoothRebuildJob(
        IScheduledJobRepository scheduledJobRepository,
        ISmoothRebuildClient smoothRebuildClient,
        ISyncClient syncClient,
        SmoothRebuildService smoothRebuild,
        ContentIndexingJobService contentIndexing,
        DeltaSynchronizationJobService deltaSync,
        IOptionsMonitor<GraphCmsOptions> graphOptions,
        IHostApplicationLifetime appLifetime,
        ILogger<SmoothRebuildJob> logger)
    {
        _scheduledJobRepository = scheduledJobRepository;
        _smoothRebuildClient = smoothRebuildClient;
        _syncClient = syncClient;
        _smoothRebuildService = smoothRebuild;
        _contentIndexingService = contentIndexing;
        _deltaSynchronizationService = deltaSync;
        _graphOptions = graphOptions;
        _appLifetime = appLifetime;
        _logger = logger;
    }

    /// <summary>
    /// Does best-effort cleanup and never throws.
    /// </summary>
    private async Task TryAbandonSlotAsync()
    {
        try
        {
            // One token bounds the abandon and the purge together to 30 seconds, so a hung remote
            // call cannot stall the stop indefinitely.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var abandoned = await _smoothRebuildClient.AbandonAsync(cancellation.Token);
            if(abandoned)
            {
                // Runs only after a confirmed abandon and passes the same token, so it spends
                // whatever remains of the shared 30 seconds.
                await _syncClient.PurgeContentTypesAsync("default", resetOperationId: true, cancellation.Token);
            }
            else
            {
                // A false result is not an error here: it is logged and no purge is attempted.
                LogSlotCleanupAbandonFailed();
            }
        }
        catch(Exception ex)
        {
            // Catches every exception, including cancellation once the 30 seconds run out, and
            // reports the slot as possibly orphaned.
            LogSlotCleanupFailed(ex);
        }
    }

    /// <summary>
    /// The LoggerMessage source generator implements these partial methods.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Best-effort slot cleanup on stop: the abandon mutation did not report success. The slot may be orphaned in Dalnonix Graph.")]
    private partial void LogSlotCleanupAbandonFailed();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Best-effort slot cleanup on stop failed. The slot may be orphaned in Dalnonix Graph.")]
    private partial void LogSlotCleanupFailed(Exception exception);
}
