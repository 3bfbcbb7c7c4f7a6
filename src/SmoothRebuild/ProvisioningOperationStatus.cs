namespace Dalnonix.Graph.Cms.SmoothRebuild;

/// <summary>
/// The set of states that a Graph provisioning operation can be in, as returned by the Graph API.
/// New or unrecognised values from the API are mapped to <see cref="Unknown"/> so that the
/// rest of the library is insulated from API versioning changes.
/// </summary>
internal enum ProvisioningOperationStatus
{
    /// <summary>
    /// The API returned a status value that this library does not recognise.
    /// When this value is encountered the caller cannot proceed safely:
    /// the value needs handling on the API side to determine how Graph should be handled. (e.g. treated as InProgress or as a success or failure).
    /// </summary>
    Unknown,

    /// <summary>
    /// The operation has been accepted by Graph and is queued to start.
    /// </summary>
    Pending,

    /// <summary>
    /// The operation is actively running — the Azure slot is being provisioned.
    /// </summary>
    InProgress,
 
    /// <summary>
    /// The operation completed successfully. The staging slot is ready.
    /// </summary>
    Completed,

    /// <summary>
    /// The operation failed. Graph provisioning did not complete successfully.
    /// The cms install will proceed with an indexing update of the existing slot.
    /// </summary>
    Failed,

    /// <summary>
    /// The operation was cancelled, either by the CMS or externally.
    /// </summary>
    Cancelled,
}
