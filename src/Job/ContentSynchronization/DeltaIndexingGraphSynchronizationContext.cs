/*
 * Builds the step list for a change-only synchronization run from counts of pending work. The
 * content type, content, deletion and journal steps are each added only when they have something
 * to do. Initialize must be called exactly once, before the steps are used, and a second call
 * throws. FinishContentDeletionStep closes the deletion step if one was added, and can attach the
 * API response as a zero-size batch.
 */
using System.Threading;

using Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization;

internal sealed class DeltaIndexingGraphSynchronizationContext(
    string jobId, DateTime startTime, int mediaTextMaxSize, CancellationToken cancellationToken)
    : GraphIndexingJobSynchronizationContext(jobId, "Dalnonix Graph Delta synchronization job", startTime, cancellationToken)
{
    private readonly int _mediaTextMaxSize = mediaTextMaxSize;
    private bool _initialized;

    public void Initialize(
        bool fullContentTypesSync,
        int contentTypesToSync,
        int contentActivitiesToSync,
        int contentToDelete)
    {
        if(_initialized)
        {
            throw new InvalidOperationException("Context has already been initialized.");
        }

        // The flag is set before any step is added, so a repeated call cannot append duplicate
        // steps.
        _initialized = true;

        // sync Content Types when a full sync is requested or content type changes were detected
        if(fullContentTypesSync || contentTypesToSync > 0)
        {
            Steps.Add(new ContentTypeSynchronizationStep());
        }

        // sync content changes
        if(contentActivitiesToSync > 0)
        {
            Steps.Add(new ContentSynchronizationStep(_mediaTextMaxSize));
        }

        // delete removed content
        if(contentToDelete > 0)
        {
            Steps.Add(new ContentDeletionStep());
        }

        // Journals are collected only after content changed or was deleted. For example, counts of
        // 0 types, 0 activities and 3 deletions add only the deletion and journal steps.
        if(contentActivitiesToSync > 0 || contentToDelete > 0)
        {
            Steps.Add(new CollectingContentJournalsStep());
        }
    }

    public void FinishContentDeletionStep(GraphSynchronizationStepStatus status, Client.Responses.Response? response = null)
    {
        // Without pending deletions Initialize adds no deletion step, so the call is ignored.
        if(ContentDeletionStep is null)
        {
            return;
        }

        if(response is not null)
        {
            var batch = new ContentSynchronizationBatch(0) { Response = response };
            ContentDeletionStep.AddBatch(batch);
        }

        ContentDeletionStep.StopExecution(status);
    }
}
