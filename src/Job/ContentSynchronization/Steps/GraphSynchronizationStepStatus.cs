/*
 * Lifecycle of one sync step; NotStarted is zero, hence the default.
 */
namespace Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

internal enum GraphSynchronizationStepStatus
{
    NotStarted,
    Running,
    Completed,
    Failed,
    Canceled,
}
