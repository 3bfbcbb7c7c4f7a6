/*
 * The running indexing job's context, or null when no scheduled job (full or delta) is running.
 */
using Dalnonix.Graph.Cms.Job.ContentSynchronization;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal static class GraphSynchronizationContextAccessorExtensions
{
    public static GraphIndexingJobSynchronizationContext? JobContext(this IGraphSynchronizationContextAccessor accessor)
        => accessor.Context as GraphIndexingJobSynchronizationContext;
}
