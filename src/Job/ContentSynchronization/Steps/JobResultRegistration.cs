/*
 * Has explicit values zero to two; NotSent is the default when unset.
 */
namespace Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

internal enum JobResultRegistration
{
    NotSent = 0,

    Registered = 1,

    Failed = 2
}
