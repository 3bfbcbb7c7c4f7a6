namespace Dalnonix.Graph.Cms.SmoothRebuild;

/// <summary>
/// Tracks the current state of a smooth-rebuild cycle.
/// Values are spaced in tens so new intermediate states can be inserted without renumbering.
/// </summary>
internal enum SmoothRebuildStatus
{
    /// <summary>No smooth rebuild in progress.</summary>
    Idle = 0,

    /// <summary>Graph is provisioning a new staging slot.</summary>
    Provisioning = 5,

    /// <summary>Documents are being rebuilt into the staging slot.</summary>
    Rebuilding = 10,

    /// <summary>Changes made during the rebuild window are being replayed into the staging slot.</summary>
    Syncing = 20,

    /// <summary>The staging slot has been committed and is now active.</summary>
    Committed = 30,

    /// <summary>The rebuild was abandoned; the staging slot has been discarded.</summary>
    Abandoned = 40,

    /// <summary>An unrecoverable error occurred during the rebuild.</summary>
    Error = 100,
}
