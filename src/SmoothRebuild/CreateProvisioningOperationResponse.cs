namespace Dalnonix.Graph.Cms.SmoothRebuild;

/// <summary>
/// Represents the subset of the async index operation response required by the SDK.
/// </summary>
internal sealed record CreateProvisioningOperationResponse
{
    /// <summary>
    /// Gets the provisioning operation identifier.
    /// </summary>
    public string OperationId { get; init; }
}
