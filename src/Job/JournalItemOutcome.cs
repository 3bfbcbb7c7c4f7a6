/*
 * Per-item journal result; Indexed is zero, so it is the default.
 */
namespace Dalnonix.Graph.Cms.Job;

internal enum JournalItemOutcome
{
    Indexed,
    Unchanged,
    Removed,
    TombstoneCreated,
    Failed,
    Unknown,
}
