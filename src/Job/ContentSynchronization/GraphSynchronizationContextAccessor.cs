/*
 * Exposes the current synchronization context through an AsyncLocal. Each asynchronous flow sees
 * the context set in it or in the flow that started it, and a value set inside an awaited method
 * doesn't reach back to its caller.
 */
using System.Threading;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization;

internal sealed class GraphSynchronizationContextAccessor : IGraphSynchronizationContextAccessor
{
    private static readonly AsyncLocal<ContentIndexingContextHolder> ContextHolder = new();

    public GraphSynchronizationContext? Context
    {
        get => ContextHolder.Value?.Context;
        // Null empties the slot for this flow only. Any other value is wrapped in a new holder,
        // which leaves holders already captured by other flows unchanged.
        set
        {
            if (value is null)
            {
                ContextHolder.Value = null;
                return;
            }

            ContextHolder.Value = new ContentIndexingContextHolder(value);
        }
    }

    private sealed class ContentIndexingContextHolder
    {
        public readonly GraphSynchronizationContext Context;

        public ContentIndexingContextHolder(GraphSynchronizationContext context)
        {
            Context = context;
        }
    }
}
