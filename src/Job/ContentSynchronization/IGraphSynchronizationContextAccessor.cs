/*
 * Read-write holder for the current synchronization context, settable by any caller.
 */
namespace Dalnonix.Graph.Cms.Job.ContentSynchronization;

internal interface IGraphSynchronizationContextAccessor
{
    GraphSynchronizationContext Context { get; set; }
}
