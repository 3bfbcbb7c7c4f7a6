/*
 * A hidden scheduled job, disabled by default, that runs a smooth rebuild (see ExecuteAsync) and
 * releases its rebuild slot when the work stops. The constructor only stores the injected
 * dependencies. TryAbandonSlotAsync asks the smooth-rebuild client to abandon the slot and, only
 * when that succeeds, purges the default content types of the new slot. Every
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
    /// Runs the rebuild from its stored status on: Provisioning asks for a new slot (resuming a
    /// stored operation), Rebuilding runs the full synchronization into it, and Syncing replays
    /// the content changes made since the rebuild began, then keeps doing so until the slot is
    /// committed or abandoned. An Abandoned rebuild (Abandon schedules this job) releases its slot.
    /// A stop by the user releases the slot too; a host shutdown leaves the state for the restart.
    /// Any error moves the state to Error.
    /// </summary>
    protected override async Task<string> ExecuteAsync()
    {
        var cancellationToken = CancellationTokenSource.Token;
        var state = _smoothRebuildService.GetCurrentState();
        try
        {
            if (state.Status is SmoothRebuildStatus.Abandoned)
            {
                await TryAbandonSlotAsync();
                _smoothRebuildService.TransitionToIdle();

                // The changes of the rebuild went to the new slot only: they are replayed into the
                // live one.
                return await _deltaSynchronizationService.ExecuteAsync(Guid.NewGuid().ToString(), null,
                    state.StartedAt ?? DateTime.UtcNow, DateTime.UtcNow, OnStatusChanged, cancellationToken);
            }

            if (state.Status is SmoothRebuildStatus.Provisioning)
            {
                OnStatusChanged("Provisioning new slot...");
                var outcome = await _smoothRebuildClient.StartAsync(state.ProvisioningOperationId,
                    _smoothRebuildService.SetProvisioningOperationId, OnStatusChanged, cancellationToken);
                if (!outcome.IsSuccess)
                {
                    throw new InvalidOperationException(outcome.Message ?? $"Provisioning of a new slot ended as {outcome.Kind}.");
                }

                // Changes from here on are replayed into the new slot once it is rebuilt.
                _smoothRebuildService.ResetProvisioningBaseline();
                state = _smoothRebuildService.TransitionToRebuilding();
            }

            if (state.Status is SmoothRebuildStatus.Rebuilding)
            {
                // The full synchronization returns its summary, also when it was canceled.
                await _contentIndexingService.ExecuteAsync(Guid.NewGuid().ToString(), OnStatusChanged, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                state = _smoothRebuildService.TransitionToSyncing();
            }

            // Each round moves the delta baseline forward first, so no change falls between two
            // rounds; without a start activity id the delta run leaves the delta job's own cursor.
            var syncedUntil = state.StartedAt ?? DateTime.UtcNow;
            while ((state = _smoothRebuildService.GetCurrentState()).Status is SmoothRebuildStatus.Syncing)
            {
                // The state is read again after the await, so a commit or abandon made meanwhile is
                // not overwritten by the restamp.
                if (await _deltaSynchronizationService.GetFirstContentActivity(syncedUntil) is not null
                    && _smoothRebuildService.GetCurrentState().Status is SmoothRebuildStatus.Syncing)
                {
                    var until = _smoothRebuildService.TransitionToSyncing().StartedDeltaSyncAt ?? DateTime.UtcNow;
                    await _deltaSynchronizationService.ExecuteAsync(Guid.NewGuid().ToString(), null, syncedUntil, until,
                        OnStatusChanged, cancellationToken);
                    syncedUntil = until;
                }

                OnStatusChanged("Syncing: the new slot follows the content changes until it is committed or abandoned.");
                await Task.Delay(_graphOptions.CurrentValue.SyncJobSettings.CheckStatusInterval, cancellationToken);
            }

            return $"Smooth rebuild {state.Status}.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            if (!_appLifetime.ApplicationStopping.IsCancellationRequested &&
                _smoothRebuildService.GetCurrentState().Status is not (SmoothRebuildStatus.Committed or SmoothRebuildStatus.Abandoned))
            {
                await TryAbandonSlotAsync();
            }

            return "The smooth rebuild job was stopped.";
        }
        catch (Exception)
        {
            _smoothRebuildService.TransitionToError();
            throw;
        }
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
                await _syncClient.PurgeContentTypesAsync("default", useNewSlot: true, cancellation.Token);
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
