/*
 * Starts an asynchronous deploy of a new slot over HTTP and follows it to a final outcome.
 * DeployNewSlotAsync posts the create request through CreateOperationAsync, and only a request
 * accepted with an operation id moves on to PollAsync; a 404 or a feature-flag error becomes
 * NotSupported so the caller can use the synchronous path instead. PollExistingOperationAsync
 * resumes by id: it reads the current state once, returns at once if that state is terminal, and
 * otherwise enters the same PollAsync loop. PollAsync waits, checks and counts consecutive failed
 * checks until one of three things happens: ToOutcome maps a terminal status, the failure limit is
 * reached, or the configured timeout passes. All waiting and timing goes through the injected
 * TimeProvider.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;

namespace Dalnonix.Graph.Cms.SmoothRebuild;

internal sealed partial class ProvisioningOperationClient : IProvisioningOperationClient
{
    /// <summary>
    /// Key passed to IHttpClientFactory.CreateClient, so the client gets whatever base address and
    /// handlers are registered under this name.
    /// </summary>
    internal const string ClientName = "Dalnonix.Graph.Cms.SmoothRebuild.ProvisioningOperationClient";
    /// <summary>
    /// Relative path, resolved against the named client's base address; status checks append an
    /// escaped operation id to it.
    /// </summary>
    internal const string OperationsPath = "api/provisioning/operations";

    /// <summary>
    /// Sent verbatim in every create request, so the service always deploys a new version rather
    /// than an existing one.
    /// </summary>
    private const string DeployOperationType = "deploy";
    private const string NewVersion = "new";
    /// <summary>
    /// Compared ordinally, so only this exact casing in the error body counts as the feature flag
    /// refusal.
    /// </summary>
    private const string FeatureNotEnabledCode = "FEATURE_NOT_ENABLED";

    // A few transient failures in a row are tolerated before the poller gives up on an operation.
    private const int MaxConsecutivePollFailures = 5;

    private readonly IHttpClientFactory _clientFactory;
    private readonly IOptionsMonitor<GraphCmsOptions> _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ProvisioningOperationClient> _logger;

    public ProvisioningOperationClient(
        IHttpClientFactory clientFactory,
        IOptionsMonitor<GraphCmsOptions> options,
        TimeProvider timeProvider,
        ILogger<ProvisioningOperationClient> logger)
    {
        _clientFactory = clientFactory;
        _options = options;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<ProvisioningOutcome> DeployNewSlotAsync(
        IReadOnlyCollection<string> languages,
        Action<string>? onOperationConfirmed = null,
        Action<string>? onStatusChanged = null,
        CancellationToken cancellationToken = default)
    {
        // Read once per call, so option changes made while a deploy is being polled do not affect
        // that deploy's interval or timeout.
        var settings = _options.CurrentValue.ProvisioningSettings;

        var request = new CreateProvisioningOperationRequest
        {
            OperationType = DeployOperationType,
            Languages = languages,
            Version = NewVersion
        };

        // The same client serves the create call and every status check, and it is disposed only
        // after polling ends.
        using var client = _clientFactory.CreateClient(ClientName);

        var created = await CreateOperationAsync(client, request, cancellationToken);
        if (created.Kind != ProvisioningOutcomeKind.Succeeded)
        {
            // NotSupported or Failed.
            return created;
        }

        // Reaching here means creation succeeded, and CreateOperationAsync only succeeds after
        // checking that the id is non-empty.
        var operationId = created.OperationId!;
        LogOperationStarted(operationId, languages, settings.PollingTimeout);

        return await PollAsync(client, operationId, settings, onOperationConfirmed, onStatusChanged, cancellationToken);
    }

    public async Task<ProvisioningOutcome> PollExistingOperationAsync(
        string operationId,
        Action<string>? onStatusChanged = null,
        CancellationToken cancellationToken = default)
    {
        var settings = _options.CurrentValue.ProvisioningSettings;

        using var client = _clientFactory.CreateClient(ClientName);
        LogOperationResuming(operationId, settings.PollingTimeout);

        // Check the current state first.
        using var existing = await client.GetAsync(OperationsPath + "/" + Uri.EscapeDataString(operationId), cancellationToken);

        if (existing.StatusCode == HttpStatusCode.NotFound)
        {
            // Unlike 404 during polling, a 404 here is final at once, because the caller is
            // resuming by an id it already holds.
            var message = $"Provisioning operation {operationId} was not found. It may have expired or already completed.";
            LogOperationFailed(operationId, message);
            return ProvisioningOutcome.Failed(operationId, message);
        }

        // Any other non-success status is not treated as final; it falls through to polling, where
        // failed checks are counted and retried.
        if (existing.IsSuccessStatusCode)
        {
            var current = await existing.Content.ReadFromJsonAsync<ProvisioningOperation>(ProvisioningOperationJson.Options, cancellationToken);
            if (current?.IsTerminal == true)
            {
                // Elapsed is zero because no polling happened; the operation was already finished
                // when it was resumed.
                return ToOutcome(operationId, current, TimeSpan.Zero);
            }
        }

        // No confirmation callback is passed because the caller already supplied the id it would
        // confirm.
        return await PollAsync(client, operationId, settings, null, onStatusChanged, cancellationToken);
    }

    private async Task<ProvisioningOutcome> CreateOperationAsync(
        HttpClient client,
        CreateProvisioningOperationRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await client.PostAsJsonAsync(OperationsPath, request, ProvisioningOperationJson.Options, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadErrorAsync(response, cancellationToken);

            // An environment that predates asynchronous provisioning answers the route with 404, and a tenant
            // that does not allow asynchronous mutations yet answers with a typed feature flag error. Either
            // way the caller falls back to the synchronous mutation.
            if (response.StatusCode == HttpStatusCode.NotFound || string.Equals(error?.Code, FeatureNotEnabledCode, StringComparison.Ordinal))
            {
                LogAsyncProvisioningNotAvailable((int)response.StatusCode, error?.Code);
                return ProvisioningOutcome.NotSupported;
            }

            // TrimEnd drops the trailing space when the error body gave no message, for example
            // "Failed to start provisioning operation. Status: 500."
            var message = $"Failed to start provisioning operation. Status: {(int)response.StatusCode}. {error?.Message}".TrimEnd();
            LogOperationStartFailed(message);
            return ProvisioningOutcome.Failed(null, message);
        }

        var created = await response.Content.ReadFromJsonAsync<CreateProvisioningOperationResponse>(ProvisioningOperationJson.Options, cancellationToken);
        // Covers a missing body, a JSON null and an empty id alike, all of which fail the start.
        if (string.IsNullOrEmpty(created?.OperationId))
        {
            const string message = "Dalnonix Graph accepted the provisioning request but returned no operation id.";
            LogOperationStartFailed(message);
            return ProvisioningOutcome.Failed(null, message);
        }

        return ProvisioningOutcome.Succeeded(created.OperationId);
    }

    private async Task<ProvisioningOutcome> PollAsync(
        HttpClient client,
        string operationId,
        ProvisioningSettings settings,
        Action<string>? onOperationConfirmed,
        Action<string>? onStatusChanged,
        CancellationToken cancellationToken)
    {
        // Elapsed time is measured from the first poll, not from when the operation was created.
        var startedAt = _timeProvider.GetTimestamp();
        var consecutiveFailures = 0;
        var confirmed = false;
        TimeSpan elapsed;

        // The wait and the check both happen before the deadline is enforced, so a deploy is never declared
        // exhausted without at least one status check after it.
        do
        {
            // Cancellation surfaces here as an exception that leaves the method, and no outcome is
            // returned.
            await Task.Delay(settings.PollingInterval, _timeProvider, cancellationToken);

            ProvisioningOperation? operation;
            try
            {
                operation = await GetOperationAsync(client, operationId, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // A single failed check must not abort the deploy. The operation keeps running server side.
                operation = null;
                LogPollFailed(ex, operationId, consecutiveFailures + 1);
            }

            // Measured after the check, so the time the request took counts toward the timeout.
            elapsed = _timeProvider.GetElapsedTime(startedAt);

            if (operation is null)
            {
                // Only consecutive failures count: with a limit of five, four failures, one good
                // check and four more failures still keep polling, while five in a row return
                // Failed.
                if (++consecutiveFailures >= MaxConsecutivePollFailures)
                {
                    var message = $"Lost track of provisioning operation {operationId} after {consecutiveFailures} consecutive failed status checks.";
                    LogOperationFailed(operationId, message);
                    return ProvisioningOutcome.Failed(operationId, message);
                }

                onStatusChanged?.Invoke($"Provisioning new slot. Status check failed {consecutiveFailures} time(s), retrying...");
                // In a do-while, continue jumps to the loop condition, so the timeout is still
                // enforced after a failed check.
                continue;
            }

            consecutiveFailures = 0;

            if (operation.IsTerminal)
            {
                return ToOutcome(operationId, operation, elapsed);
            }

            // The confirmation callback fires at most once, on the first successful non-terminal
            // check; if the first good check already finds a terminal state, it never fires.
            if (!confirmed)
            {
                confirmed = true;
                onOperationConfirmed?.Invoke(operationId);
            }

            LogOperationInProgress(operationId, operation.Status, elapsed);
            onStatusChanged?.Invoke($"Provisioning new slot, {FormatElapsed(elapsed)} elapsed...");
        }
        while (elapsed < settings.PollingTimeout);

        LogOperationTimedOut(operationId, settings.PollingTimeout);
        return ProvisioningOutcome.TimedOut(operationId, settings.PollingTimeout);
    }

    /// <summary>
    /// Called only with terminal operations, so the default branch covers every terminal status
    /// other than Completed and Cancelled.
    /// </summary>
    private ProvisioningOutcome ToOutcome(string operationId, ProvisioningOperation operation, TimeSpan elapsed)
    {
        switch (operation.Status)
        {
            case ProvisioningOperationStatus.Completed:
                // A missing Result, or one without an explicit false, counts as success; only an
                // explicit false turns Completed into a failure.
                if (operation.Result?.Success != false)
                {
                    LogOperationCompleted(operationId, elapsed);
                    return ProvisioningOutcome.Succeeded(operationId);
                }

                // Result cannot be null here, because reaching this line requires Success to be
                // false.
                var resultMessage = $"Provisioning operation {operationId} completed without success. Status: {operation.Result.Status}.";
                LogOperationFailed(operationId, resultMessage);
                return ProvisioningOutcome.Failed(operationId, resultMessage);

            case ProvisioningOperationStatus.Cancelled:
                var cancelledMessage = $"Provisioning operation {operationId} was cancelled by Dalnonix Graph.";
                LogOperationFailed(operationId, cancelledMessage);
                return ProvisioningOutcome.Failed(operationId, cancelledMessage);

            default:
                // TrimEnd removes the trailing space when no error message was supplied.
                var failedMessage = $"Provisioning operation {operationId} failed. {operation.Error?.Message}".TrimEnd();
                LogOperationFailed(operationId, failedMessage);
                return ProvisioningOutcome.Failed(operationId, failedMessage);
        }
    }

    /// <summary>
    /// Truncates rather than rounds: 45.7 s gives "45s", and 125 s gives TotalMinutes 2.08, so "2m
    /// 5s".
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed) => elapsed < TimeSpan.FromMinutes(1)
        ? $"{(int)elapsed.TotalSeconds}s"
        : $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s";

    private static async Task<ProvisioningOperation?> GetOperationAsync(HttpClient client, string operationId, CancellationToken cancellationToken)
    {
        using var response = await client.GetAsync(OperationsPath + "/" + Uri.EscapeDataString(operationId), cancellationToken);
        // A non-success status, including 404, returns null, and PollAsync counts it as a failed
        // check just like an exception.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        // A JSON null body also yields null, which PollAsync counts as a failed check.
        return await response.Content.ReadFromJsonAsync<ProvisioningOperation>(ProvisioningOperationJson.Options, cancellationToken);
    }

    /// <summary>
    /// Returns null for an empty or unparsable error body, so CreateOperationAsync then decides
    /// from the status code alone and omits any message.
    /// </summary>
    private static async Task<ProvisioningErrorResponse?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ProvisioningErrorResponse>(ProvisioningOperationJson.Options, cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// These partial methods are produced by the logging source generator, which is why the class
    /// is declared partial.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Started provisioning operation {operationId} for languages {languages}. Polling for up to {timeout}.")]
    private partial void LogOperationStarted(string operationId, IEnumerable<string> languages, TimeSpan timeout);

    [LoggerMessage(Level = LogLevel.Information, Message = "Resuming provisioning operation {operationId}. Polling for up to {timeout}.")]
    private partial void LogOperationResuming(string operationId, TimeSpan timeout);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Asynchronous provisioning is not available (status {status}, code {code}). Falling back to the synchronous mutation.")]
    private partial void LogAsyncProvisioningNotAvailable(int status, string? code);

    [LoggerMessage(Level = LogLevel.Error, Message = "Could not start provisioning operation. {message}")]
    private partial void LogOperationStartFailed(string message);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Provisioning operation {operationId} is {status} after {elapsed}.")]
    private partial void LogOperationInProgress(string operationId, ProvisioningOperationStatus status, TimeSpan elapsed);

    [LoggerMessage(Level = LogLevel.Information, Message = "Provisioning operation {operationId} completed after {elapsed}.")]
    private partial void LogOperationCompleted(string operationId, TimeSpan elapsed);

    [LoggerMessage(Level = LogLevel.Error, Message = "Provisioning operation {operationId} failed. {message}")]
    private partial void LogOperationFailed(string operationId, string message);

    [LoggerMessage(Level = LogLevel.Error, Message = "Provisioning operation {operationId} did not reach a terminal state within {timeout}.")]
    private partial void LogOperationTimedOut(string operationId, TimeSpan timeout);

    /// <summary>
    /// The generator attaches the exception parameter to the log entry as its exception rather than
    /// as a message placeholder; attempt is the one-based count of consecutive failures.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Status check {attempt} for provisioning operation {operationId} failed.")]
    private partial void LogPollFailed(Exception exception, string operationId, int attempt);
}
