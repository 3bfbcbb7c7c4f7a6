using Dalnonix.Graph.Cms.Job.ContentSynchronization;

namespace Dalnonix.Graph.Cms.Events;

/// <summary>
/// This class handles the event indexer related synchronization context.
/// </summary>
/// <seealso cref="Dalnonix.Graph.Cms.Job.ContentSynchronization.GraphSynchronizationContext" />
internal sealed class EventIndexingGraphSynchronizationContext : GraphSynchronizationContext
{

}
