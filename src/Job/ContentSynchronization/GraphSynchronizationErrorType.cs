/*
 * Gives the severity of a recorded sync problem: the item was skipped, or only a warning was
 * raised.
 */
namespace Dalnonix.Graph.Cms.Job.ContentSynchronization;

internal enum GraphSynchronizationErrorType
{
    Skipped,
    Warning,
}
