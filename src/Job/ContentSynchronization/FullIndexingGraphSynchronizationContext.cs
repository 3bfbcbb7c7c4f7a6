/*
 * Sets up a full synchronization run whose steps are fixed when it is constructed, always in this
 * order: content types, then content with the media text size limit, then journal collection.
 */
using Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization;

internal sealed class FullIndexingGraphSynchronizationContext : GraphIndexingJobSynchronizationContext
{
    public FullIndexingGraphSynchronizationContext(string indexingJobId, int mediaTextMaxSize, CancellationToken cancellationToken)
        : base(indexingJobId, "Dalnonix Graph Full synchronization job", cancellationToken)
    {
        Steps.Add(new ContentTypeSynchronizationStep());
        Steps.Add(new ContentSynchronizationStep(mediaTextMaxSize));
        Steps.Add(new CollectingContentJournalsStep());
    }
}
