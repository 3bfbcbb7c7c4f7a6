/*
 * The step that deletes removed content from the graph in batches; the batch handling and its
 * summary are those of ContentBatchSynchronizationStep.
 */
namespace Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

internal sealed class ContentDeletionStep() : ContentBatchSynchronizationStep("Delete content", "Deleting content", "Deleted");
