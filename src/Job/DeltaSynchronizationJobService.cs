/*
 * Runs one incremental update of the search index from the CMS activity log. ExecuteAsync reads
 * activities in pages through GetActivities. That method folds them into changed content types,
 * content references to index and content entries to delete, and drops entries that later
 * activities make pointless. The steps then run in a fixed order: content types, content updates
 * through UpdateAsync, batched deletions through DeleteAsync, and finally a wait on the indexing
 * journal. A synchronization context tracks each step's status; it is published through the
 * context accessor and read by a timer for progress reports. The last processed activity id is
 * stored only when no step failed.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Activities;
using EPiServer.Security;
using EPiServer.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Content;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.Evaluations;
using Dalnonix.Graph.Cms.Extensions;
using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Job
{
    /// <summary>
    /// Keeps no per-run data in its own fields. Each ExecuteAsync call builds a fresh context and
    /// assigns it to the shared context accessor, so two overlapping runs would overwrite each
    /// other's context there.
    /// </summary>
    internal class DeltaSynchronizationJobService
    {
        private readonly IContentLoader _contentLoader;
        private readonly IActivityQueryService _activityQueryService;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        private readonly IContentIndexer _contentIndexer;
        private readonly IContentSizeTracker _contentSizeTracker;
        private readonly IContentTypeIndexer _contentTypeIndexer;
        private readonly IContentReferenceResolver _contentReferenceResolver;
        private readonly IIndexingEvaluator _indexingEvaluator;
        private readonly DeltaSynchronizationJobStore _deltaStore;
        private readonly IndexingJournalService _indexingJournalService;
        private readonly IGraphSynchronizationContextAccessor _contextAccessor;
        private readonly ILanguageBranchRepository _languageBranchRepository;
        private readonly LanguageBranchProvider _languageBranchProvider;
        private readonly PrincipalAccessor _principalAccessor;
        /// <summary>
        /// Options are read once in the constructor, so changes made after construction are not
        /// seen by this instance.
        /// </summary>
        private readonly GraphCmsOptions _options;
        private readonly ILogger<DeltaSynchronizationJobService> _logger;

        public DeltaSynchronizationJobService(
            IContentLoader contentLoader,
            IActivityQueryService activityQueryService,
            IPermanentLinkMapper permanentLinkMapper,
            IContentIndexer contentIndexer,
            IContentSizeTracker contentSizeTracker,
            IContentTypeIndexer contentTypeIndexer,
            IContentReferenceResolver contentReferenceResolver,
            IIndexingEvaluator indexingEvaluator,
            DeltaSynchronizationJobStore deltaStore,
            IndexingJournalService indexingJournalService,
            IGraphSynchronizationContextAccessor contextAccessor,
            ILanguageBranchRepository languageBranchRepository,
            LanguageBranchProvider languageBranchProvider,
            PrincipalAccessor principalAccessor,
            IOptions<GraphCmsOptions> options,
            ILogger<DeltaSynchronizationJobService> logger)
        {
            _contentLoader = contentLoader;
            _activityQueryService = activityQueryService;
            _permanentLinkMapper = permanentLinkMapper;
            _contentIndexer = contentIndexer;
            _contentSizeTracker = contentSizeTracker;
            _contentTypeIndexer = contentTypeIndexer;
            _contentReferenceResolver = contentReferenceResolver;
            _indexingEvaluator = indexingEvaluator;
            _deltaStore = deltaStore;
            _indexingJournalService = indexingJournalService;
            _contextAccessor = contextAccessor;
            _languageBranchRepository = languageBranchRepository;
            _languageBranchProvider = languageBranchProvider;
            _principalAccessor = principalAccessor;
            _options = options.Value;
            _logger = logger;
        }

        /// <summary>
        /// Returns a summary for the job status page. startActivityId is the last activity handled
        /// by an earlier run; reading starts just after it. When it is null, reading is bounded
        /// only by the creation dates, and nothing is stored at the end because the comparison with
        /// null is false.
        /// </summary>
        public async Task<string> ExecuteAsync(
            string jobId,
            long? startActivityId,
            DateTime? activitiesCreatedAfter,
            DateTime activitiesCreatedBefore,
            Action<string> onStatusChanged,
            CancellationToken cancellationToken)
        {
            _logger.StartSync();

            // Everything below, including the timer and the steps, runs inside this scope and ends
            // when the method returns or throws.
            using (ServiceScopeCreator.CreateScope(_principalAccessor))
            {
                onStatusChanged("Reading content activities from change log.");

                var context = new DeltaIndexingGraphSynchronizationContext(jobId, activitiesCreatedBefore, _options.ExtractTextFromMediaDataMaxSize, cancellationToken);
                // The context is assigned before any step runs, so services reached through the
                // accessor during the steps can read it.
                _contextAccessor.Context = context;
                // Both language sets compare case-insensitively, so "EN" and "en" count as the
                // same language.
                context.PopulateEnabledLanguages(_languageBranchRepository.ListEnabled().Select(lb => lb.LanguageID).ToHashSet(StringComparer.OrdinalIgnoreCase));
                context.PopulateLanguageBranches(_languageBranchProvider.GetLanguageBranches().ToHashSet(StringComparer.OrdinalIgnoreCase));


                var activities = await GetActivities(startActivityId, activitiesCreatedAfter, activitiesCreatedBefore);

                // Returns before Initialize and before the timer starts, so an empty change log
                // leaves no step records and stores no activity id.
                if (activities is { ContentTypeDeleted: false, ModifiedContentTypes.Count: 0, ModifiedContent.Count: 0, DeletedContent.Count: 0 })
                {
                    return "Dalnonix Graph Delta synchronization job run completed!<br/>Nothing to synchronize.";
                }

                // The counts are captured before any work begins, so the context can size its
                // steps for progress reporting.
                context.Initialize(activities.ContentTypeDeleted, activities.ModifiedContentTypes.Count, activities.ModifiedContent.Count, activities.DeletedContent.Count);

                var statusReportInterval = _options.SyncJobSettings.JobStatusReportInterval;
                // The first report fires after one interval and then repeats at that interval. The
                // callback runs on a thread-pool thread while the steps run. `await using`
                // disposes the timer when the scope ends, which stops the reports.
                await using var timer = new Timer(state =>
                {
                    // The state is the context object passed below. The type check only guards the
                    // cast, and any other state is ignored.
                    if (state is not GraphIndexingJobSynchronizationContext context)
                    {
                        return;
                    }

                    onStatusChanged(
                        context.GetCurrentStepStatus()
                    );
                }, _contextAccessor.Context, statusReportInterval, statusReportInterval);

                try
                {
                    context.StartStep<ContentTypeSynchronizationStep>();
                    onStatusChanged(context.GetCurrentStepStatus());

                    // Any deleted content type triggers a full reindex of all types. Otherwise
                    // only the types named in saved activities are sent. When neither applies, the
                    // step is started but sends nothing.
                    if (activities.ContentTypeDeleted)
                    {
                        await _contentTypeIndexer.IndexFullAsync(cancellationToken);
                    }
                    else if (activities.ModifiedContentTypes.Count > 0)
                    {
                        await _contentTypeIndexer.UpdateAsync(activities.ModifiedContentTypes, cancellationToken);
                    }

                    context.StartStep<ContentSynchronizationStep>();
                    onStatusChanged(context.GetCurrentStepStatus());

                    // Returns the id of the last update activity, or 0 when there was nothing to
                    // index or the step had errors.
                    var lastContentUpdateActivityId = await UpdateAsync(context, activities.ModifiedContent, cancellationToken);

                    // This is the only step started with throwIfPreviousStepFailed set to false.
                    // Every other step uses the default.
                    context.StartStep<ContentDeletionStep>(throwIfPreviousStepFailed: false);
                    onStatusChanged(context.GetCurrentStepStatus());

                    var lastContentDeleteActivityId = await DeleteAsync(context, activities.DeletedContent, cancellationToken);

                    _logger.SyncFinished();

                    context.StartStep<CollectingContentJournalsStep>();
                    onStatusChanged(context.GetCurrentStepStatus());

                    // Both helpers return 0 on empty input or on error, so the fallback is the
                    // last activity id seen while reading. Example: update returns 120 and delete
                    // returns 0, giving 120. If both return 0 and the scan ended at 135, then 135
                    // is used.
                    var lastProcessedActivityId = Math.Max(lastContentUpdateActivityId, lastContentDeleteActivityId);
                    var lastSyncingActivityId = lastProcessedActivityId > 0 ? lastProcessedActivityId : activities.LastProcessedActivityId;
                    // Waits until the indexing journal reports how the submitted items were
                    // processed. An error result fails the whole run, even when every step itself
                    // completed.
                    var indexingJournalResponse = await _indexingJournalService.WaitForProcessingAsync(context, cancellationToken);

                    if (indexingJournalResponse.Result == Result.Error)
                    {
                        context.Fail(null);
                    }

                    // A failed step blocks saving, so the stored position stays where it was. The
                    // saved time is the context's start time, not the time the run finishes.
                    if (context.Steps.Any(s => s is { Status: GraphSynchronizationStepStatus.Failed }))
                    {
                        context.Fail(null);
                    }
                    else if (lastSyncingActivityId >= startActivityId)
                    {
                        _deltaStore.SaveLastProcessedActivityId(lastSyncingActivityId, context.StartTime);
                    }

                    return context.GetSummary();
                }
                catch (OperationCanceledException operationCanceledException) when (operationCanceledException.CancellationToken.Equals(cancellationToken))
                {
                    _logger.SyncCanceled();

                    var canceledResponse = new Response
                    {
                        Result = Result.Warning,
                        WarningMessage = "Delta content synchronization was canceled."
                    };

                    // The content step is marked canceled and the journal errors are handled
                    // before the summary is built. The summary can be null here, so a fixed
                    // message is returned instead.
                    context.FinishContentStep(GraphSynchronizationStepStatus.Canceled, canceledResponse);
                    context.Cancel();
                    await _indexingJournalService.HandleErrorsAsync(context);

                    return context.GetSummary() ?? "Delta content synchronization was canceled!";
                }
                catch (Exception ex)
                {
                    _logger.SyncException(ex);
                    await _indexingJournalService.HandleErrorsAsync(context);

                    var failedResponse = new Response
                    {
                        Result = Result.Error,
                        Error = new ResponseError { Message = $"An error occured during delta content synchronization. Exception: {ex.Message}" }
                    };

                    context.FinishContentStep(GraphSynchronizationStepStatus.Failed, failedResponse);
                    context.Fail(ex);

                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the oldest content activity created between createdAfter and now, or null when
        /// there is none. The query asks for one result ordered by id, and OfType skips a result
        /// that is not a ContentActivity.
        /// </summary>
        public async Task<ContentActivity?> GetFirstContentActivity(DateTime createdAfter)
        {
             return (await _activityQueryService.ListActivitiesAsync(new ActivityQuery
            {

                CreatedAfter = createdAfter,
                CreatedBefore = DateTime.UtcNow,
                ActivityType = "Content",
                Order = ActivityOrder.ById,
                MaxResults = 1
            })).OfType<ContentActivity>().FirstOrDefault();
        }

        /// <summary>
        /// Expands the modified entries into references and sends them to the indexer as one
        /// distinct sequence. Because GetActivities sorts ModifiedContent by activity id, the last
        /// entry holds the highest id, and that id is returned on success.
        /// </summary>
        private async Task<long> UpdateAsync(
            DeltaIndexingGraphSynchronizationContext context,
            List<ModifiedContentActivityModel> activities,
            CancellationToken cancellationToken)
        {
            if (activities.Count == 0)
            {
                return 0;
            }

            var modified = GetReferencesFromActivities(activities).Distinct();

            await _contentIndexer.IndexAsync(modified, true, context, cancellationToken);
            // Errors are read from the context's content step after the indexer returns. On
            // errors, 0 is returned so this step's id does not advance the saved position.
            if (context.ContentSynchronizationStep?.HasErrors == true)
            {
                context.FinishContentStep(GraphSynchronizationStepStatus.Failed);
                return 0;
            }

            context.FinishContentStep(GraphSynchronizationStepStatus.Completed);
            return activities.Last().ActivityId;
        }

        /// <summary>
        /// Sends two kinds of deletions. Entries that carry version, language, status or variation
        /// detail go out as version deletions. Entries without a version status go out as item
        /// deletions. On success it returns the activity id of the last entry in the list.
        /// </summary>
        private async Task<long> DeleteAsync(
            DeltaIndexingGraphSynchronizationContext context,
            List<DeletedContentActivityModel> activities,
            CancellationToken cancellationToken)
        {
            if (activities.Count == 0)
            {
                return 0;
            }

            // Entries made only from a guid, such as trash moves and items that should not be
            // indexed, carry no detail and are skipped here. The language falls back to an empty
            // string when it is missing. This query is lazy and runs only when the batches are
            // taken.
            var allItems = activities.Where(m => m.WorkId is not null || m.Language is not null || m.VersionStatus is not null || m.Variation is not null)
                                                          .Select(n => new DeletedContentVersion(n.ContentGuid, n.Language?.Name ?? string.Empty, n.WorkId, n.VersionStatus, n.Variation, n.HardDeleted))
                                                          .Distinct();

            // An entry with a work id but no status, as produced by a deleted version, lands in
            // both lists. Entries with a version status are left out of this list.
            var pathItems = activities.Where(m => m.VersionStatus is null)
                                                                .Select(n => new DeletedContent(n.ContentGuid, n.WorkId, n.Language?.Name, n.HardDeleted))
                                                                .Distinct()
                                                                .ToList();

            // Size-tracker entries are removed before the deletions are sent, so they are removed
            // even if a deletion batch later fails.
            foreach (var item in pathItems)
            {
                _contentSizeTracker.Remove(item.Id, item.Version, item.Locale);
            }

            // Version deletions go first, then item deletions, each split into batches by
            // DeleteInBatchesAsync.
            await DeleteInBatchesAsync(allItems, async (items, ct) => await _contentIndexer.DeleteAsync(items, context, ct), cancellationToken);
            await DeleteInBatchesAsync(pathItems, async (items, ct) => await _contentIndexer.DeleteAsync(items, context, ct), cancellationToken);

            // Errors are read from the deletion step on the context. As in UpdateAsync, a failed
            // step returns 0.
            if (context.ContentDeletionStep?.HasErrors == true)
            {
                context.FinishContentDeletionStep(GraphSynchronizationStepStatus.Failed);
                return 0;
            }

            context.FinishContentDeletionStep(GraphSynchronizationStepStatus.Completed);
            return activities.Last().ActivityId;
        }
        /// <summary>
        /// Pages through the log 100 activities at a time, starting after startActivityId, until a
        /// page comes back empty. Each activity can add to or cancel entries in the index and
        /// delete lists, so the order of processing matters. A move out of the trash, for example,
        /// undoes an earlier move into it.
        /// </summary>
        private async Task<ActivityModel> GetActivities(long? startActivityId, DateTime? createdAfter, DateTime createdBefore)
        {
            List<DeletedContentActivityModel> deletingList = new();
            var deletedContentType = false;
            List<string> changedContentTypes = new();
            // Keyed by content reference, so a later activity for the same reference replaces the
            // earlier entry and keeps the newer activity id.
            Dictionary<ContentReference, ModifiedContentActivityModel> indexingList = new(ContentReferenceComparer.Default);
            long? lastProcessedId = startActivityId;
            // Holds the last ContentActivity seen for each content guid and work id pair. Later
            // activities on the same version compare against it to find which version status they
            // make obsolete.
            Dictionary<string, EPiServer.DataAbstraction.Activities.Activity> prevActivities = new Dictionary<string, EPiServer.DataAbstraction.Activities.Activity>();

            // When lastProcessedId is null, the sum is also null, so the first page is bounded by
            // the dates alone.
            var conditions = new ActivityQuery
            {
                FromActivity = lastProcessedId + 1,
                CreatedAfter = createdAfter,
                CreatedBefore = createdBefore,
                Order = ActivityOrder.ById,
                MaxResults = 100
            };

            var activities = await _activityQueryService.ListActivitiesAsync(conditions);
            while (activities.Any())
            {
                foreach (var activity in activities)
                {
                    // Advances on every activity, including those that match no case, so the next
                    // page starts after the last id returned.
                    lastProcessedId = activity.ID;

                    // The first matching case wins. The specific activity kinds must therefore
                    // stay above the general ContentActivity case, or that case would handle them.
                    switch (activity)
                    {
                        case ContentTypeSavedActivity contentTypeSavedActivity:
                            {
                                // A saved type counts only for a major change or when no change
                                // component is given. Minor and patch changes are ignored.
                                if (contentTypeSavedActivity.Change is null or VersionComponent.Major)
                                {
                                    changedContentTypes.Add(contentTypeSavedActivity.Name);
                                }

                                break;
                            }
                        case ContentTypeActivity contentTypeActivity:
                            {
                                if (contentTypeActivity.Action == (int)ContentTypeAction.Deleted)
                                {
                                    deletedContentType = true;
                                }
                                else if (contentTypeActivity.Action == (int)ContentTypeAction.Saved)
                                {
                                    changedContentTypes.Add(contentTypeActivity.Name);
                                }

                                break;
                            }

                        // Hard deletes: every deleted identity gets a delete entry, and pending
                        // index entries with the same guid are dropped. Otherwise a stale
                        // reference would be indexed after the delete.
                        case ContentDeletedItemsActivity deletedItemsActivity:
                            {
                                deletingList.AddRange(deletedItemsActivity.DeletedIdentities.Select(contentGuid =>
                                    new DeletedContentActivityModel(activity.ID, contentGuid, hardDeleted: true)));

                                foreach (var existingActivity in indexingList.Where(kv => deletedItemsActivity.DeletedIdentities.Contains(kv.Value.ContentGuid)).ToList())
                                {
                                    indexingList.Remove(existingActivity.Key);
                                }

                                break;
                            }
                        case ContentDeleteLanguageActivity deleteLanguageActivity:
                            {
                                deletingList.Add(new DeletedContentActivityModel(activity.ID, deleteLanguageActivity.ContentGuid, language: deleteLanguageActivity.Language, hardDeleted: true));
                                break;
                            }
                        case ContentDeleteVersionActivity deleteVersionActivity:
                            {
                                // The deleted version is taken out of the pending index entries
                                // before its delete entry is added, so the same reference is not
                                // both sent and removed.
                                indexingList.Remove(deleteVersionActivity.ContentLink);
                                deletingList.Add(new DeletedContentActivityModel(
                                    activity.ID,
                                    deleteVersionActivity.ContentGuid,
                                    deleteVersionActivity.ContentLink.WorkID,
                                    hardDeleted: true,
                                    variation: deleteVersionActivity.Variation));
                                break;
                            }
                        // A plain delete activity adds nothing. This case only keeps it away from
                        // the general ContentActivity case below.
                        case ContentDeleteActivity _:
                            {
                                break;
                            }

                        // Moving to the trash queues guid-only deletes for the item and all its
                        // descendants and drops their pending index entries. These entries have no
                        // HardDeleted flag, so a later move out of the trash can undo them.
                        case ContentMoveActivity moveActivity when IsMoveToTrash(moveActivity):
                            {
                                deletingList.Add(new DeletedContentActivityModel(activity.ID, moveActivity.ContentGuid));
                                var descendants = _contentLoader.GetDescendents(moveActivity.ContentLink);
                                var childrenGuids = _permanentLinkMapper.Find(descendants).Select(m => m.Guid).ToList();
                                deletingList.AddRange(childrenGuids.Select(contentGuid => new DeletedContentActivityModel(activity.ID, contentGuid)));

                                foreach (var existingActivity in indexingList.Where(kv => childrenGuids.Contains(kv.Value.ContentGuid) || kv.Value.ContentGuid == moveActivity.ContentGuid).ToList())
                                {
                                    indexingList.Remove(existingActivity.Key);
                                }

                                break;
                            }

                        case ContentMoveActivity moveActivity:
                            {
                                // A move anywhere else first cancels earlier trash deletes for the
                                // item and each descendant. It then queues all of them for
                                // reindexing with all versions and referenced content.
                                deletingList.RemoveAll(x => IsTrashDelete(x, moveActivity.ContentGuid));
                                var descendants = _permanentLinkMapper.Find(_contentLoader.GetDescendents(moveActivity.ContentLink)).ToList();
                                indexingList[moveActivity.ContentLink] = new ModifiedContentActivityModel(activity.ID, moveActivity.ContentLink, moveActivity.ContentGuid, true, true);
                                foreach (var child in descendants)
                                {
                                    deletingList.RemoveAll(x => IsTrashDelete(x, child.Guid));
                                    indexingList[child.ContentReference] = new ModifiedContentActivityModel(activity.ID, child.ContentReference, child.Guid, true, true);
                                }

                                break;
                            }
                        case ContentActivity contentActivity:
                            {
                                // Only the actions accepted by CanSync are queued for indexing.
                                // Publish activities also bring in all versions and referenced
                                // content.
                                if (CanSync(contentActivity))
                                {
                                    indexingList[contentActivity.ContentLink] = new ModifiedContentActivityModel(activity.ID, contentActivity.ContentLink, contentActivity.ContentGuid, contentActivity is ContentPublishActivity, contentActivity is ContentPublishActivity);
                                }

                                // The obsolete-status check runs for every content activity, even
                                // when CanSync refused it. The key is guid plus work id, for
                                // example "<guid>_57" for version 57.
                                var key = $"{contentActivity.ContentGuid}_{contentActivity.ContentLink.WorkID}";
                                prevActivities.TryGetValue(key, out var previousActivity);
                                var obsoletedVersionStatus = GetObsoletedVersionStatus(contentActivity, previousActivity as ContentActivity);

                                // A non-null status means that status's entry for this version is
                                // now stale. It is queued as a version deletion, with the status
                                // converted by ToExternal.
                                if (obsoletedVersionStatus is not null)
                                {
                                    deletingList.Add(new DeletedContentActivityModel(
                                        activity.ID,
                                        contentActivity.ContentGuid,
                                        contentActivity.ContentLink.WorkID,
                                        contentActivity.Language,
                                        obsoletedVersionStatus.Value.ToExternal(),
                                        variation: contentActivity.Variation));
                                }

                                // Stored after the comparison, so the next activity on this
                                // version sees this one as its predecessor.
                                prevActivities[key] = activity;
                                break;
                            }
                        case ContentSecurityActivity securityActivity:
                            {
                                // Runs only when the access entries actually changed. Saving
                                // identical permissions does nothing.
                                if (!AccessControlEntryListComparer.Instance.Equals(securityActivity.Entries, securityActivity.PreviousEntries))
                                {
                                    var contentItem = _permanentLinkMapper.Find(securityActivity.ContentGuid);
                                    if (contentItem is not null)
                                    {
                                        var descendants = _contentReferenceResolver.Descendants(contentItem.ContentReference);
                                        var childContent = _permanentLinkMapper.Find(descendants);
                                        foreach (var mappedItem in childContent)
                                        {
                                            // Only the first version returned by the resolver
                                            // decides whether an item may still be indexed.
                                            var versionReference = _contentReferenceResolver.Versions(mappedItem.ContentReference).FirstOrDefault();
                                            if (versionReference.ContentReference is not null && _contentLoader.TryGet(versionReference.ContentReference, out IContent content) && !_indexingEvaluator.ShouldIndex(content))
                                            {
                                                // An item that must not be indexed any more loses
                                                // its pending index entry and gets a guid-only
                                                // delete.
                                                indexingList.Remove(mappedItem.ContentReference);
                                                deletingList.Add(new DeletedContentActivityModel(activity.ID, mappedItem.Guid));
                                            }
                                            else
                                            {
                                                // An item that may be indexed has earlier guid-only
                                                // deletes removed and is queued again with all
                                                // versions and referenced content.
                                                deletingList.RemoveAll(x => x.ContentGuid == mappedItem.Guid && x.WorkId is null && x.VersionStatus is null && x.Language is null && x.HardDeleted is null && x.Variation is null);
                                                indexingList[mappedItem.ContentReference] = new ModifiedContentActivityModel(activity.ID, mappedItem.ContentReference, mappedItem.Guid, true, true);
                                            }
                                        }
                                    }
                                }

                                break;
                            }

                    }
                }

                conditions.FromActivity = lastProcessedId + 1;
                activities = await _activityQueryService.ListActivitiesAsync(conditions);
            }

            // Runs after all pages are read. Every pending index entry is checked again against
            // the evaluator, and entries whose first version must not be indexed move to the
            // delete list. ToList makes the removals during the loop possible.
            foreach (var kv in indexingList.ToList())
            {
                var versionReference = _contentReferenceResolver.Versions(kv.Key).FirstOrDefault();
                if (versionReference.ContentReference is not null && _contentLoader.TryGet(versionReference.ContentReference, out IContent content) && !_indexingEvaluator.ShouldIndex(content))
                {
                    indexingList.Remove(kv.Key);
                    // A guid-only delete is added only once. The new entry keeps the activity id
                    // of the dropped index entry.
                    if (!deletingList.Any(x => x.ContentGuid == kv.Value.ContentGuid && x.WorkId is null && x.VersionStatus is null && x.Language is null && x.HardDeleted is null && x.Variation is null))
                    {
                        deletingList.Add(new DeletedContentActivityModel(kv.Value.ActivityId, kv.Value.ContentGuid));
                    }
                }
            }


            // ModifiedContent is sorted by activity id, which UpdateAsync relies on.
            // DeletedContent stays in the order its entries were added. LastProcessedActivityId is
            // 0 when no activity was read and startActivityId was null.
            return new ActivityModel
            {
                ContentTypeDeleted = deletedContentType,
                ModifiedContentTypes = changedContentTypes,
                LastProcessedActivityId = lastProcessedId.GetValueOrDefault(),
                ModifiedContent = indexingList.OrderBy(m => m.Value.ActivityId).Select(m => m.Value).ToList(),
                DeletedContent = deletingList
            };
        }

        /// <summary>
        /// Lazy iterator; nothing is resolved until the indexer enumerates it. Duplicates can
        /// appear, for example when a referencing item is also changed itself, and the caller
        /// removes them with Distinct.
        /// </summary>
        private IEnumerable<IndexableContentReference> GetReferencesFromActivities(List<ModifiedContentActivityModel> activities)
        {
            foreach (var activity in activities)
            {
                if (activity.IncludeAllVersions)
                {
                    foreach (var version in _contentReferenceResolver.Versions(activity.ContentLink))
                    {
                        yield return version;
                    }
                }
                else
                {
                    yield return activity.ContentLink;
                }

                // Both the global option and the activity's own flag must be set. The search depth
                // is capped by MaxLevelsOfReferencingContent, and each referencing item is
                // expanded to all its versions when the activity asks for them.
                if (_options.IndexReferencingContent && activity.IncludeReferencedContent)
                {
                    var referencingContents = _contentReferenceResolver.ReferencingContent(activity.ContentLink, ReferencingPropertyTypes.All, maxLevels: _options.MaxLevelsOfReferencingContent);
                    foreach (var reference in referencingContents)
                    {
                        if (activity.IncludeAllVersions)
                        {
                            foreach (var version in _contentReferenceResolver.Versions(reference))
                            {
                                yield return version;
                            }
                        }
                        else
                        {
                            yield return reference;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Pulls batches from the builder until it hands back an empty one. Every item is accepted
        /// and passed through unchanged, limited by BatchMaxCount. Cancellation is checked before
        /// each batch, so a cancel stops between batches, not during one.
        /// </summary>
        private async Task DeleteInBatchesAsync<TModel>(IEnumerable<TModel> items, Func<IList<TModel>, CancellationToken, Task> action, CancellationToken cancellationToken)
        {
            var batch = new BatchBuilder<TModel, TModel>(items, _ => true, a => a, _options.BatchMaxCount);
            IList<TModel> currentItems;
            while ((currentItems = batch.GetNextItems()).Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await action(currentItems, cancellationToken);
            }
        }
        /// <summary>
        /// Decides whether a content activity queues an index entry. Saved always does.
        /// </summary>
        private bool CanSync(ContentActivity activity)
        {
            if (activity.ActionType == ContentActionType.Saved)
            {
                return true;
            }

            // The publish, approval and rejection actions are accepted only when the sync mode is
            // not PublishedOnly. In GetActivities, move activities are handled by their own cases,
            // so the Moved branch here sees only other activities with that action type, and for
            // them IsMoveToTrash is false.
            switch (activity.ActionType)
            {
                case ContentActionType.Published:
                case ContentActionType.ScheduledPublished:
                case ContentActionType.PublishedScheduled:
                case ContentActionType.Rejected:
                case ContentActionType.Approved:
                case ContentActionType.ApprovedSourceRejectTarget:
                    return _options.ContentVersionSynchronizationMode != ContentVersionSyncMode.PublishedOnly;
                case ContentActionType.Moved when !IsMoveToTrash(activity): // if trashed we want to be able to remove it from index if destination content container isn't index at all
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Matches guid-only, non-hard delete entries for the given guid. These are the entries
        /// added for trash moves and for items that must not be indexed. Hard deletes and
        /// version-specific deletes never match.
        /// </summary>
        internal static bool IsTrashDelete(DeletedContentActivityModel model, Guid contentGuid)
            => model.ContentGuid == contentGuid
                && model.WorkId is null
                && model.VersionStatus is null
                && model.Language is null
                && model.HardDeleted is not true
                && model.Variation is null;

        /// <summary>
        /// True only for a move activity whose new parent is the trash.
        /// </summary>
        private static bool IsMoveToTrash(ContentActivity activity) =>
            activity.ActionType == ContentActionType.Moved &&
            activity is ContentMoveActivity moveActivity &&
            moveActivity.NewParent == ContentReference.WasteBasket;

        /// <summary>
        /// Maps an activity, and the previous activity on the same version, to the version status
        /// the caller deletes. Published or ScheduledPublished gives CheckedOut after
        /// PublishedScheduled, Rejected after ScheduledPublished, and otherwise AwaitingApproval.
        /// </summary>
        internal static VersionStatus? GetObsoletedVersionStatus(ContentActivity activity, ContentActivity? previousActivity)
        {
            switch (activity.ActionType)
            {
                case ContentActionType.Published:
                case ContentActionType.ScheduledPublished:
                    if (previousActivity is not null)
                    {
                        switch (previousActivity.ActionType)
                        {
                            case ContentActionType.PublishedScheduled:
                                return VersionStatus.CheckedOut;
                            case ContentActionType.ScheduledPublished:
                                return VersionStatus.Rejected;
                        }
                    }
                    return VersionStatus.AwaitingApproval;
                // Saved counts only for a publish activity. A previous status of NotCreated or
                // Published gives null, and any other previous status, for example CheckedIn, is
                // returned unchanged.
                case ContentActionType.Saved:
                    if (activity is ContentPublishActivity publish)
                    {
                        if (publish.PreviousStatus is VersionStatus.NotCreated or VersionStatus.Published)
                        {
                            return null;
                        }
                        return publish.PreviousStatus;
                    }
                    break;
                // Approved gives CheckedOut after PublishedScheduled and Rejected in every other
                // case, including when there is no previous activity.
                case ContentActionType.Approved:
                    var prevActionApproved = previousActivity?.ActionType;
                    return prevActionApproved is ContentActionType.PublishedScheduled ? VersionStatus.CheckedOut : VersionStatus.Rejected;
                // Rejected gives CheckedOut after PublishedScheduled, Rejected after
                // ScheduledPublished and CheckedIn after Published. Any other predecessor, or
                // none, falls through to null.
                case ContentActionType.Rejected:
                    var prevActionRejected = previousActivity?.ActionType;
                    switch (prevActionRejected)
                    {
                        case ContentActionType.PublishedScheduled:
                            return VersionStatus.CheckedOut;
                        case ContentActionType.ScheduledPublished:
                            return VersionStatus.Rejected;
                        case ContentActionType.Published:
                            return VersionStatus.CheckedIn;
                    }
                    break;
            }

            return null;
        }
    }
}
