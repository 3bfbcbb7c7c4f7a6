/*
 * Either starts provisioning a new slot for the given languages or polls an existing operation by
 * its id. Both calls report status strings through optional callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.SmoothRebuild;

internal interface IProvisioningOperationClient
{
    /// <summary>
    /// Only the deploy call has a confirmation callback, because polling already starts from a
    /// known operation id.
    /// </summary>
    Task<ProvisioningOutcome> DeployNewSlotAsync(
        IReadOnlyCollection<string> languages,
        Action<string>? onOperationConfirmed = null,
        Action<string>? onStatusChanged = null,
        CancellationToken cancellationToken = default);

    Task<ProvisioningOutcome> PollExistingOperationAsync(
        string operationId,
        Action<string>?     onStatusChanged   = null,
        CancellationToken   cancellationToken = default);
}
