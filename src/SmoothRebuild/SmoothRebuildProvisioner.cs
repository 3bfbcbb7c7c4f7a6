/*
 * Describes the result of a provisioning operation and the request that creates one; each factory
 * method sets Kind together with the fields that kind uses.
 */
namespace Dalnonix.Graph.Cms.SmoothRebuild;

internal enum ProvisioningOutcomeKind
{
    None,
    NotSupported,
    Succeeded,
    Failed,
    TimedOut,
}

internal sealed record ProvisioningOutcome(
    ProvisioningOutcomeKind Kind,
    string OperationId,
    string Message)
{
    /// <summary>
    /// One shared instance with no operation id or message.
    /// </summary>
    public static readonly ProvisioningOutcome NotSupported = new(ProvisioningOutcomeKind.NotSupported, null, null);

    /// <summary>
    /// True only for Succeeded; None, NotSupported, Failed and TimedOut all count as not
    /// successful.
    /// </summary>
    public bool IsSuccess => this.Kind == ProvisioningOutcomeKind.Succeeded;

    public static ProvisioningOutcome Succeeded(string operationId = null)
        => new(ProvisioningOutcomeKind.Succeeded, operationId, null);

    public static ProvisioningOutcome Failed(string operationId, string message)
        => new(ProvisioningOutcomeKind.Failed, operationId, message);

    /// <summary>
    /// The message embeds the waited duration in TimeSpan's default format, for example 00:05:00
    /// for five minutes.
    /// </summary>
    public static ProvisioningOutcome TimedOut(string operationId, TimeSpan after)
        => new(
            ProvisioningOutcomeKind.TimedOut,
            operationId,
            $"The provisioning operation did not complete within {after}. It may still be running in Dalnonix Graph.");
}

internal sealed record CreateProvisioningOperationRequest
{
    public required string OperationType { get; init; }

    public IReadOnlyCollection<string> Languages { get; init; }

    public string SourceId { get; init; }

    public string Version { get; init; }
}
