/*
 * Drives a staging-slot rebuild. It starts one, optionally from an existing operation id, then
 * commits, abandons or reverts it. Each of those last three calls returns only a success flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.SmoothRebuild;

internal interface ISmoothRebuildClient
{
    Task<ProvisioningOutcome> StartAsync(
        string? existingOperationId = null,
        Action<string>? onOperationConfirmed = null,
        Action<string>? onStatusChanged = null,
        CancellationToken cancellationToken = default);

    Task<bool> CommitAsync(CancellationToken cancellationToken = default);

    Task<bool> AbandonAsync(CancellationToken cancellationToken = default);

    Task<bool> RevertAsync(CancellationToken cancellationToken = default);
}
