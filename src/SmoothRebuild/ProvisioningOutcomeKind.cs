/*
 * Outcome categories for a provisioning run; Succeeded is zero and therefore the default, so an
 * unset outcome reads as success.
 */
namespace Dalnonix.Graph.Cms.SmoothRebuild;

internal enum ProvisioningOutcomeKind
{
    /// <summary>The operation completed and the staging slot is ready to use.</summary>
    Succeeded,
 

    /// <summary>The operation failed.</summary>
    Failed,

    /// <summary>The operation did not complete within the allowed time window.</summary>
    TimedOut,

    /// <summary>The client does not support provisioning (e.g. legacy config).</summary>
    NotSupported,
}
