/*
 * Runs the smooth rebuild wizard as a state machine over one persisted SmoothRebuildState row,
 * tied to the content sync scheduled job with a fixed id. Start, Stop, CommitAsync, Abandon,
 * RevertAsync and ResetAccountAsync are user actions that enable, disable, cancel or trigger that
 * job and record who acted and when. The Transition methods and the provisioning-id methods move
 * the status as the job progresses. Each step reads a copy of the state, changes fields and saves
 * the whole row back, so the last save wins. GetCurrentState adds a job status message that is
 * never persisted.
 */
using EPiServer.Core.Internal;
using EPiServer.DataAbstraction;
using EPiServer.Scheduler;
using EPiServer.Security;

using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Client.Responses;

namespace Dalnonix.Graph.Cms.SmoothRebuild;

internal sealed class SmoothRebuildService : IContentIndexerProvider
{
    /// <summary>
    /// Every enable, cancel and run call acts on the scheduled job with this id.
    /// </summary>
    private static readonly Guid ContentSyncIndexJobId = Guid.Parse("1EAC9A34-F89C-44B4-865F-BCBF7B2ABA95");
    /// <summary>
    /// Longest status message kept before truncation at a word boundary with an ellipsis.
    /// </summary>
    private const int StatusMessageMaxLength = 255;

    private readonly ISmoothRebuildStateStore _store;
    private readonly IScheduledJobExecutor _scheduledJobExecutor;
    private readonly IScheduledJobRepository _scheduledJobRepository;
    private readonly ISmoothRebuildClient _smoothRebuildClient;
    private readonly ISyncClient _client;
    private readonly IPrincipalAccessor _principalAccessor;

    public SmoothRebuildService(ISmoothRebuildStateStore store, IScheduledJobExecutor scheduledJobExecutor, IScheduledJobRepository scheduledJobRepository, ISmoothRebuildClient smoothRebuildClient, ISyncClient client, IPrincipalAccessor principalAccessor)
    {
        _store = store;
        _scheduledJobExecutor = scheduledJobExecutor;
        _scheduledJobRepository = scheduledJobRepository;
        _smoothRebuildClient = smoothRebuildClient;
        _client = client;
        _principalAccessor = principalAccessor;
    }

    public bool IsEnabled()
    {
        return true;
    }

    /// <summary>
    /// Reports running from the wizard status alone (Provisioning, Rebuilding or Syncing), not from
    /// whether the job is executing.
    /// </summary>
    public bool IsContentIndexingRunning()
    {
        return GetCurrentState().IsActive;
    }

    public SmoothRebuildState Start()
    {
        // Enable CG indexing job
        ScheduleJobEnable(true);

        // A brand-new object replaces the row, so earlier timestamps, actors,
        // LastProcessedActivityId and ProvisioningOperationId all go back to their defaults.
        var state = new SmoothRebuildState()
        {
            Status = SmoothRebuildStatus.Provisioning,
            StartedAt = DateTime.UtcNow,
            StartedBy = _principalAccessor.Principal.Identity?.Name ?? "Unknown"
        };

        _store.SaveState(state);

        // Start it manually to pick it up faster
        RunJob();

        return state;
    }

    /// <summary>
    /// Cancels the current run but leaves the job enabled, and checks no status, so Stop works from
    /// any state.
    /// </summary>
    public SmoothRebuildState Stop()
    {
        // Cancel CG indexing job
        ScheduleJobStop();

        var state = GetCurrentState();
        state.Status = SmoothRebuildStatus.Idle;
        state.StoppedAt = DateTime.UtcNow;
        state.StoppedBy = _principalAccessor.Principal.Identity?.Name ?? "Unknown";

        // Reset last processed activity id to start fresh
        state.LastProcessedActivityId = 0;

        _store.SaveState(state);

        return state;
    }

    public async Task<SmoothRebuildState> CommitAsync(CancellationToken cancellationToken = default)
    {
        // Disable CG indexing job
        ScheduleJobEnable(false);

        var state = GetCurrentState();

        // Commit proceeds only from Syncing; from any other state the job has still been disabled
        // by the line above, but nothing is saved.
        if (state.Status != SmoothRebuildStatus.Syncing)
        {
            return state;
        }

        var success = await _smoothRebuildClient.CommitAsync(cancellationToken);
        // On a backend failure the state stays Syncing and is not saved, so the commit can be
        // retried while the job stays disabled.
        if (success)
        {
            state.Status = SmoothRebuildStatus.Committed;
            state.CommittedBy = _principalAccessor.Principal.Identity?.Name ?? "Unknown";
            state.CommittedAt = DateTime.UtcNow;

            _store.SaveState(state);
        }

        return state;
    }

    public SmoothRebuildState Abandon()
    {
        var state = GetCurrentState();
        // Abandon acts only from Syncing; from any other status nothing changes, including the
        // job.
        if (state.Status != SmoothRebuildStatus.Syncing)
        {
            return state;
        }

        // Stop running CG indexing job
        ScheduleJobStop();

        state.Status = SmoothRebuildStatus.Abandoned;
        state.AbandonedBy = _principalAccessor.Principal.Identity?.Name ?? "Unknown";
        state.AbandonedAt = DateTime.UtcNow;

        _store.SaveState(state);

        // Schedule the CG indexing job to run right away
        ScheduleJobRun();

        return state;
    }

    /// <summary>
    /// Unlike CommitAsync and Abandon, this checks no status. It disables and cancels the job
    /// before calling the backend. On failure the state is returned unsaved and the job stays
    /// disabled.
    /// </summary>
    public async Task<SmoothRebuildState> RevertAsync(CancellationToken cancellationToken = default)
    {
        // Disable CG indexing job
        ScheduleJobEnable(false);

        // Stop running CG indexing job
        ScheduleJobStop();

        var success = await _smoothRebuildClient.RevertAsync(cancellationToken);

        // The state is read after the backend call, so the row saved here includes writes made
        // while the call was in progress.
        var state = GetCurrentState();

        if (success)
        {
            state.Status = SmoothRebuildStatus.Idle;
            state.ProvisioningOperationId = null;
            state.RevertedBy = _principalAccessor.Principal.Identity?.Name ?? "Unknown";
            state.RevertedAt = DateTime.UtcNow;

            _store.SaveState(state);
        }

        return state;
    }

    /// <summary>
    /// Backend-driven account reset. After a successful purge, returns the wizard to Idle and clears any
    /// leftover <c>ProvisioningOperationId</c>.
    /// </summary>
    public async Task<string> ResetAccountAsync(CancellationToken cancellationToken = default)
    {
        // Purges the default account in two calls, first with true and then with false. A failure
        // at either call returns its error text and leaves the state untouched. The state goes
        // back to Idle only after both calls succeed, and the return value is a display message
        // rather than the state.
        var response = await _client.PurgeContentTypesAndDataAsync("default", true, cancellationToken);
        if (response.Result == Result.Error)
        {
            return response.Error?.Message ?? "Unspecified error occurred";
        }

        response = await _client.PurgeContentTypesAndDataAsync("default", false, cancellationToken);
        if (response.Result == Result.Error)
        {
            return response.Error?.Message ?? "Unspecified error occurred";
        }

        var state = GetCurrentState();
        state.Status = SmoothRebuildStatus.Idle;
        state.ProvisioningOperationId = null;
        state.ResetBy = _principalAccessor.Principal.Identity?.Name ?? "Unknown";
        state.ResetAt = DateTime.UtcNow;

        _store.SaveState(state);

        return "Your account has been reset successfully!";
    }

    /// <summary>
    /// Persists the given provisioning operation id on the state row.
    /// </summary>
    public void SetProvisioningOperationId(string operationId)
    {
        // Reads the store directly rather than GetCurrentState, because no job status message is
        // needed to save.
        var state = _store.GetState();
        state.ProvisioningOperationId = operationId;

        _store.SaveState(state);
    }

    /// <summary>
    /// Clears the provisioning operation id and resets the <c>StartedAt</c> baseline to the current time.
    /// </summary>
    public void ResetProvisioningBaseline()
    {
        // Status is left unchanged; only the operation id and the start time are reset.
        var state = _store.GetState();
        state.ProvisioningOperationId = null;
        state.StartedAt = DateTime.UtcNow;

        _store.SaveState(state);
    }

    public SmoothRebuildState TransitionToRebuilding()
    {
        // Neither the job nor the previous status is checked here.
        var state = _store.GetState();
        state.Status = SmoothRebuildStatus.Rebuilding;

        // Clear the persisted operationId now that polling is finished.
        state.ProvisioningOperationId = null;

        _store.SaveState(state);

        return state;
    }

    public SmoothRebuildState TransitionToSyncing()
    {
        var state = _store.GetState();
        state.Status = SmoothRebuildStatus.Syncing;

        // Every call restamps this time, so a repeated call moves the delta sync baseline forward;
        // the operation id is left as it is.
        state.StartedDeltaSyncAt = DateTime.UtcNow;

        _store.SaveState(state);

        return state;
    }

    /// <summary>
    /// Both this method and TransitionToError disable the job and clear the operation id, but
    /// neither records who acted or when.
    /// </summary>
    public SmoothRebuildState TransitionToIdle()
    {
        // Disable CG indexing job
        ScheduleJobEnable(false);

        var state = _store.GetState();
        state.Status = SmoothRebuildStatus.Idle;
        state.ProvisioningOperationId = null;

        _store.SaveState(state);

        return state;
    }

    public SmoothRebuildState TransitionToError()
    {
        // Disable CG indexing job
        ScheduleJobEnable(false);

        var state = _store.GetState();
        state.Status = SmoothRebuildStatus.Error;
        state.ProvisioningOperationId = null;

        _store.SaveState(state);

        return state;
    }

    /// <summary>
    /// Shows the live CurrentStatusMessage while the job runs, or when its last run did not fail
    /// and the wizard is not in Error. Otherwise it shows LastExecutionMessage. For example, a
    /// stopped job whose last run failed shows that run's message.
    /// </summary>
    public SmoothRebuildState GetCurrentState()
    {
        var job = _scheduledJobRepository.Get(ContentSyncIndexJobId);
        var state = _store.GetState(); // returns a snapshot copy

        // output status message from the job
        if (job.IsRunning || (!job.HasLastExecutionFailed && state.Status != SmoothRebuildStatus.Error))
        {
            // Because the state is a copy, setting StatusMessage does not change the cached
            // instance.
            state.StatusMessage = ExtractFirstLine(job.CurrentStatusMessage, StatusMessageMaxLength);
        }
        else
        {
            state.StatusMessage = ExtractFirstLine(job.LastExecutionMessage, StatusMessageMaxLength);
        }

        return state;
    }

    /// <summary>
    /// Null or empty input is returned as it is; otherwise the text is cut at the first line break
    /// or tag, then shortened to fit maxLength.
    /// </summary>
    private static string ExtractFirstLine(string message, int maxLength)
    {
        if (string.IsNullOrEmpty(message))
        {
            return message;
        }

        // Find first newline or HTML tag
        var htmlIndex = message.IndexOf('<');
        var newlineIndex = message.IndexOf('\n');

        // Cuts at whichever of '<' and '\n' comes first. For "Done\n<b>x</b>", '\n' is at 4 and
        // '<' at 5, so the cut at 4 gives "Done".
        var cutIndex = htmlIndex >= 0 && newlineIndex >= 0
            ? Math.Min(htmlIndex, newlineIndex)
            : htmlIndex >= 0 ? htmlIndex
            : newlineIndex >= 0 ? newlineIndex
            : message.Length;

        var truncated = message[..cutIndex].TrimEnd();
        if (truncated.Length <= maxLength)
        {
            return truncated;
        }

        // Find last space within maxLength to avoid splitting words
        var lastSpace = truncated.LastIndexOf(' ', maxLength);
        if (lastSpace <= 0)
        {
            lastSpace = maxLength;
        }

        return truncated[..lastSpace] + "…";
    }

    private void RunJob()
    {
        var job = _scheduledJobRepository.Get(ContentSyncIndexJobId);
        // The task from StartAsync is not awaited, so Start returns without waiting for the run.
        _scheduledJobExecutor.StartAsync(job);
    }

    private void ScheduleJobRun()
    {
        var job = _scheduledJobRepository.Get(ContentSyncIndexJobId);
        // Sets the next execution to the current local time while keeping the job's enabled flag.
        job.NextExecution = DateTime.Now;
        _scheduledJobRepository.Save(job);
    }

    private void ScheduleJobEnable(bool enabled)
    {
        var job = _scheduledJobRepository.Get(ContentSyncIndexJobId);
        job.IsEnabled = enabled;
        _scheduledJobRepository.Save(job);
    }

    private void ScheduleJobStop()
    {
        // Cancel takes only the job id and leaves IsEnabled unchanged.
        _scheduledJobExecutor.Cancel(ContentSyncIndexJobId);
    }
}
