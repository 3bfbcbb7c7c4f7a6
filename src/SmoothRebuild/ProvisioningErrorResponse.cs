namespace Dalnonix.Graph.Cms.SmoothRebuild;

/// <summary>
/// Represents a provisioning error response received from Dalnonix Graph.
/// </summary>
internal sealed record ProvisioningErrorResponse
{
    /// <summary>
    /// Gets the error code returned by Dalnonix Graph.
    /// </summary>
    public string Code { get; init; }

    /// <summary>
    /// Gets the error message returned by Dalnonix Graph.
    /// </summary>
    public string Message { get; init; }
}
