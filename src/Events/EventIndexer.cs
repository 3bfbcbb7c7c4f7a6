/*
 * Reacts to CMS content, content type, changeset, import, content source and access right events
 * by working out which content versions to re-index or delete, and hands most of that work to the
 * task runner without awaiting it. Many events come in pairs: the "-ing" handler runs before the
 * change, while the old state can still be read, and stores languages, ids to delete, referencing
 * content or flags in e.Items under fixed keys. The matching "-ed" handler reads those entries
 * back and does the work. All indexing goes through IndexContentItemsAsync, which can wrap the
 * call in an isolated task-runner context. Deletions first remove the items from the size tracker
 * and then call the content indexer's DeleteAsync. Access right changes are chained per content id
 * so that they run one after another for the same node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.ContentBindings;
using EPiServer.ContentSources;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Events;
using EPiServer.Enterprise;
using EPiServer.Enterprise.Transfer;
using EPiServer.Events;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Content;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Evaluations;
using Dalnonix.Graph.Cms.Extensions;
using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Cms.Logging;
using Dalnonix.Graph.Cms.Media;
using Dalnonix.Graph.Cms.SmoothRebuild;

namespace Dalnonix.Graph.Cms.Events;

/// <summary>
/// Subscribes to four event types through IEventSubscriber; the other handlers are internal methods
/// with the (sender, args) shape of EPiServer event delegates.
/// </summary>
internal class EventIndexer : IEventSubscriber<ContentTypeDeletedEvent>
    , IEventSubscriber<ContentTypeBatchSavedEvent>
    , IEventSubscriber<CommonDraftAssignedEvent>
    , IEventSubscriber<EPiServer.ContentSources.ContentSourceItemsEvent>
{
    private readonly IContentTypeIndexer _contentTypeIndexer;
    private readonly IContentIndexer _contentIndexer;
    private readonly IContentRepository _contentRepository;
    private readonly IContentVersionRepository _contentVersionRepository;
    private readonly IContentReferenceResolver _contentReferenceResolver;
    private readonly AncestorReferencesLoader _ancestorReferencesLoader;
    private readonly IContentModelUsage _contentModelUsage;
    private readonly IPermanentLinkMapper _permanentLinkMapper;
    private readonly IContentReferenceResolver _referenceResolver;
    private readonly ISyncClient _client;
    private readonly ITaskRunner _taskRunner;
    private readonly IContentLoader _contentLoader;
    private readonly IContentBindingLoader _contentBindingLoader;
    private readonly MediaInfoStore _mediaInfoStore;
    private readonly LanguageBranchProvider _languageBranchProvider;
    private readonly ISmoothRebuildStateStore _smoothRebuildStateStore;
    private readonly IContentEventSourceResolver _eventSourceResolver;
    private readonly IIndexingEvaluator _indexingEvaluator;
    private readonly IContentSizeTracker _contentSizeTracker;
    private readonly IGraphSynchronizationContextAccessor _contextAccessor;
    private readonly ILoggingSender _loggingSender;
    private readonly ILogger<EventIndexer> _logger;
    private readonly IOptionsMonitor<GraphCmsOptions> _cmsGraphOptions;

    /// <summary>
    /// Keys into the per-event Items dictionary, shared between a "-ing" handler and its "-ed"
    /// partner or between several handlers that get the same args; readers treat a missing entry as
    /// null, meaning nothing was stored.
    /// </summary>
    private const string HasSyncedKey = "HasSynced";
    private const string HasUrlSegmentChangedKey = "HasUrlSegmentChanged";
    /// <summary>
    /// Holds either a List&lt;DeletedContent&gt; or a List&lt;DeletedContentVersion&gt;, and
    /// DeleteContentAsync tells the two apart by type.
    /// </summary>
    private const string IndexIdsToDeleteKey = "IndexIdsToDelete";
    private const string ReferenceIndexKey = "ReferenceIndex";
    /// <summary>
    /// Holds the language branches captured before a create or delete, so the later handler can
    /// compare the lists from before and after.
    /// </summary>
    private const string CurrentLanguages = "cg:currentLanguages";
    private const string IsCommonDraftKey = "IsCommonDraft";

    /// <summary>
    /// Per-content tail of the security indexing chain. Keeping one chain per content
    /// serializes security re-indexing for the same content while leaving unrelated
    /// content's security updates free to run in parallel.
    /// </summary>
    private readonly Dictionary<int, Task> _securityIndexingChains = new Dictionary<int, Task>();

    internal void ChangesetItemsSaved(object sender, ProjectItemsEventArgs e)
    {
        ReindexChangesetItems(nameof(ChangesetItemsSaved), e);
    }

    internal void ChangesetItemsDeleted(object sender, ProjectItemsEventArgs e)
    {
        ReindexChangesetItems(nameof(ChangesetItemsDeleted), e);
    }

    /// <summary>
    /// Saved and deleted changeset items take the same path, because both only need the affected
    /// content indexed again.
    /// </summary>
    private void ReindexChangesetItems(string eventName, ProjectItemsEventArgs e)
    {
        if (IsImporting())
        {
            return;
        }

        // Drops empty links and duplicates; for example, three changeset items that point at two
        // pieces of content give two links.
        var contentLinks = e.ProjectItems.Select(changesetItem => changesetItem.ContentLink).Where(contentLink => !ContentReference.IsNullOrEmpty(contentLink)).Distinct().ToArray();

        _logger.ChangesetEventTriggered(eventName, contentLinks.Length);

        if (contentLinks.Length == 0)
        {
            return;
        }

        // Queues the indexing unless the edit UI raised the event, and runs it in an isolated
        // context.
        _taskRunner.RunAsync(
            () => IndexContentItemsAsync(contentLinks, _eventSourceResolver.Resolve() != ContentEventSource.EditUI, true));
    }

    internal void CreatingContentOrLanguage(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(CreatingContentOrLanguage), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        // Snapshots the languages before the content or language exists, for
        // CreatedContentOrLanguage to compare against.
        e.Items[CurrentLanguages] = _languageBranchProvider.GetLanguageBranches().ToArray();
    }

    internal void CreatedContentOrLanguage(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(CreatedContentOrLanguage), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        IEnumerable<string> currentLanguages = _languageBranchProvider.GetLanguageBranches();

        // Updates the index languages when no snapshot is found or when the count grew; for
        // example, [en, sv] before and [en, sv, de] after gives 3 > 2. Only counts are compared,
        // and the call blocks until the client finishes, passing whether a smooth rebuild is
        // active.
        if (e.Items[CurrentLanguages] is not IEnumerable<string> oldLanguages || currentLanguages.Count() > oldLanguages.Count())
        {
            _client.UpdateContentLanguagesAsync(currentLanguages, _smoothRebuildStateStore.GetState().IsActive)
                .GetAwaiter().GetResult();
        }

        // New content starts as a draft, so it is synced only in modes that include drafts, and
        // its other language versions are synced with it.
        if (_cmsGraphOptions.CurrentValue.ContentVersionSynchronizationMode.IsSyncDraft())
        {
            SyncIfNotSynced(e, syncLanguageVersions: true);
        }
    }

    /// <summary>
    /// Runs before publishing, while the repository still returns the earlier version, to record
    /// whether the route segment changes; ResyncContent reads that flag later.
    /// </summary>
    internal void PublishingContent(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(PublishingContent), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        try
        {
            var content = e.Content;
            if (ContentReference.IsNullOrEmpty(e.ContentLink))
            {
                return;
            }

            if (e.Content is IRoutable routable)
            {
                // Loads the stored version by GUID in the same language, and a null language
                // branch becomes the invariant culture. If no earlier version exists the flag
                // stays unset, which ResyncContent reads as false.
                if (_contentRepository.TryGet<IContent>(content.ContentGuid, CultureInfo.GetCultureInfo(content.LanguageBranch() ?? string.Empty), out var previous))
                {
                    e.Items[HasUrlSegmentChangedKey] = routable.RouteSegment != (previous as IRoutable)?.RouteSegment;
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and sent but not rethrown, so publishing continues.
            _logger.ContentEventHandlingFailed(ex, nameof(PublishingContent), e.ContentLink);
            _loggingSender.Send(MessageType.Content, "Exception: " + ex.Message,
                ex.StackTrace, MessageLevel.Error);
        }
    }

    internal void PublishedContent(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(PublishedContent), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        try
        {
            // Queues unless the edit UI raised the event, includes other language versions, and
            // marks the call as coming from a publish so that other published versions are sent
            // directly.
            SyncIfNotSynced(e, _eventSourceResolver.Resolve() != ContentEventSource.EditUI, true, true);
        }
        catch (Exception ex)
        {
            _logger.SyncFailure(ex.Message, ex);
            _loggingSender.Send(MessageType.Content, "Exception: " + ex.Message,
                ex.StackTrace, MessageLevel.Error);
        }
    }

    internal void DeletingContentLanguage(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(DeletingContentLanguage), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        // The language snapshot is taken before the check below, so every delete-language event
        // can have its unused language indexes closed later.
        e.Items[CurrentLanguages] = _languageBranchProvider.GetLanguageBranches().ToArray();

        // Args without a language keep only the snapshot, and nothing is deleted for them.
        if (e is not ContentLanguageEventArgs eventArgs)
        {
            return;
        }

        if (_cmsGraphOptions.CurrentValue.IndexReferencingContent)
        {
            // Uses all property types, unlike whole-content deletion, which looks only at content
            // properties.
            e.Items[ReferenceIndexKey] = _referenceResolver.ReferencingContent(e.ContentLink, ReferencingPropertyTypes.All, _cmsGraphOptions.CurrentValue.MaxLevelsOfReferencingContent).ToList();
        }

        // Deletes this locale only, as a hard delete; a missing language gives a null locale.
        var deletedContent = new DeletedContent(e.Content.ContentGuid,
            locale: eventArgs.Language?.Name,
            hardDeleted: true);
        e.Items[IndexIdsToDeleteKey] = new List<DeletedContent> { deletedContent };
    }

    internal void DeletedContentLanguage(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(DeletedContentLanguage), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        //We need to do this straight away since link cache and content might be out of sync of the removed language.
        _taskRunner.RunAsync(async () =>
        {
            // Deletes first and then checks languages, because RemoveUnusedLanguageIndexesAsync
            // reads the current language list when it runs.
            await DeleteContentAsync(e);
            await RemoveUnusedLanguageIndexesAsync(e);
        });
    }

    internal void DeletingContent(object sender, DeleteContentEventArgs e)
    {
        _logger.EventTriggered(nameof(DeletingContent), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        e.Items[CurrentLanguages] = _languageBranchProvider.GetLanguageBranches().ToArray();

        // Loads the content when the args carry none, because its GUID is needed before it is
        // gone.
        IContent content = e.Content ?? _contentRepository.Get<IContent>(e.ContentLink);

        List<DeletedContent> idToDelete =
        [
            new DeletedContent(content.ContentGuid, hardDeleted: true)
        ];

        // Descendants without a permanent link mapping are skipped, since there is no GUID to
        // delete them by.
        if (e.DeletedDescendents != null)
        {
            foreach (var contentReference in e.DeletedDescendents)
            {
                var permanentLinkMap = _permanentLinkMapper.Find(contentReference);
                if (permanentLinkMap != null)
                {
                    idToDelete.Add(new DeletedContent(permanentLinkMap.Guid, hardDeleted: true));
                }
            }
        }

        if (_cmsGraphOptions.CurrentValue.IndexReferencingContent)
        {
            // Referencing content leaves out the deleted item in any version (work id ignored),
            // and also the deleted descendants when there are any, so only referrers that survive
            // the delete are re-indexed.
            if (e.DeletedDescendents == null)
            {
                e.Items[ReferenceIndexKey] =
                    _referenceResolver.ReferencingContent(content.ContentLink, ReferencingPropertyTypes.Content, _cmsGraphOptions.CurrentValue.MaxLevelsOfReferencingContent)
                        .Where(r => !e.ContentLink.CompareToIgnoreWorkID(r))
                        .ToList();
            }
            else
            {
                e.Items[ReferenceIndexKey] =
                    _referenceResolver.ReferencingContent(e.DeletedDescendents.Append(content.ContentLink), ReferencingPropertyTypes.Content, _cmsGraphOptions.CurrentValue.MaxLevelsOfReferencingContent)
                        .Where(r => !e.ContentLink.CompareToIgnoreWorkID(r) && !e.DeletedDescendents.Any(x => x.CompareToIgnoreWorkID(r)))
                        .ToList();
            }
        }

        e.Items[IndexIdsToDeleteKey] = idToDelete;
    }

    internal void DeletedContent(object sender, DeleteContentEventArgs e)
    {
        _logger.EventTriggered(nameof(DeletedContent), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        _taskRunner.RunAsync(async () =>
        {
            // Deletes the recorded ids, re-indexes the surviving referrers through the queue in
            // the current context, and then closes the indexes of languages that are no longer
            // used.
            if (e.Items[IndexIdsToDeleteKey] is List<DeletedContent> items)
            {
                RemoveFromSizeTracker(items);
                await _contentIndexer.DeleteAsync(items);
            }
            if (e.Items[ReferenceIndexKey] != null)
            {
                await IndexContentItemsAsync((List<IndexableContentReference>)e.Items[ReferenceIndexKey], true, false);
            }
            await RemoveUnusedLanguageIndexesAsync(e);
        });
    }

    internal void MovedContent(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(MovedContent), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        // Only move args carry the target and the list of descendants.
        if (e is not MoveContentEventArgs movedContentEventArgs)
        {
            return;
        }

        _taskRunner.RunAsync(async () =>
        {
            //content where move to deleted items so remove and parent was updated
            if (movedContentEventArgs.TargetLink.ID == ContentReference.WasteBasket.ID)
            {
                // A move into the waste basket counts as a delete: the item and all its
                // descendants leave the size tracker, and every version of each is removed from
                // the index.
                var itemsToDelete = movedContentEventArgs.Descendents.Append(movedContentEventArgs.ContentLink).ToList();

                foreach (var itemToDelete in itemsToDelete)
                {
                    _contentSizeTracker.Remove(itemToDelete);
                }

                // Builds one delete model per version, loading each version for its GUID,
                // language, status and variation.
                var deleteModels = GetItemsToDelete(itemsToDelete.SelectMany(_referenceResolver.Versions)).ToList();
                await _contentIndexer.DeleteAsync(deleteModels);
                return;
            }

            // Any other move places the whole subtree somewhere new, so every version of the item
            // and of its descendants, plus content linking to them, is queued for re-indexing.
            var contentToIndex = movedContentEventArgs.Descendents
                .Append(movedContentEventArgs.ContentLink)
                .SelectMany(_referenceResolver.VersionsAndLinkingContent);

            //Reindex
            await IndexContentItemsAsync(contentToIndex, true, false);
        });
    }

    public Task HandleAsync(ContentTypeDeletedEvent eventData, EventContext context, CancellationToken cancellationToken = default)
    {
        // The logging scope ends when this method returns, before the background sync finishes.
        using var _ = _logger.BeginEventIndexingScope();

        // A deleted type triggers a full content type sync rather than an update of named types.
        if (ShouldProcessEvents)
        {
            SyncAllContentTypesInBackground();
        }

        return Task.CompletedTask;
    }

    public Task HandleAsync(ContentTypeBatchSavedEvent eventData, EventContext context, CancellationToken cancellationToken = default)
    {
        if (ShouldProcessEvents)
        {
            SyncContentTypeChangesInBackground(eventData);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Content type events are handled only when event indexing is on, no import is running and no
    /// schema sync is pending.
    /// </summary>
    private bool ShouldProcessEvents
        => _cmsGraphOptions.CurrentValue.EventIndexingEnabled && !IsImporting() && !WaitForSchemaSync;

    /// <summary>
    /// Set through SetWaitForModelSync; while it is true, content type events are dropped, not held
    /// for later.
    /// </summary>
    private bool WaitForSchemaSync { get; set; }

    public void SetWaitForModelSync(bool waitForModelSync)
    {
        WaitForSchemaSync = waitForModelSync;
    }

    internal void PagesConverted(object sender, ConvertedPageEventArgs e)
    {
        _taskRunner.RunAsync(async () =>
        {
            try
            {
                // Starts from the converted page; a recursive conversion adds every item of the
                // target type that has the page among its ancestors.
                HashSet<ContentReference> contentVersions = [e.PageLink];
                if (e.Recursive)
                {
                    var usages = _contentModelUsage.ListContentOfContentType(e.ToPageType)
                        .Where(u => _ancestorReferencesLoader.GetAncestors(u.ContentLink).Any(a => a.CompareToIgnoreWorkID(e.PageLink)));

                    foreach (var usage in usages.Select(u => u.ContentLink))
                    {
                        contentVersions.Add(usage);
                    }
                }

                // Expands to all versions plus referencing content; Distinct removes entries
                // reached from more than one item.
                var indexable = contentVersions.SelectMany(_referenceResolver.VersionsAndReferencingContent).Distinct();
                await _contentIndexer.IndexAsync(indexable, true);
            }
            catch (Exception ex)
            {
                _logger.SyncFailure(ex.Message, ex);
                _loggingSender.Send(MessageType.ContentType, "Exception: " + ex.Message,
                    ex.StackTrace, MessageLevel.Error);
            }
        });
    }

    private void SyncContentTypeChangesInBackground(ContentTypeBatchSavedEvent batchSavedEvent)
    {
        _taskRunner.RunAsync(async () =>
        {
            // Reuses the ambient synchronization context or stores a new event-indexing one, so
            // calls later in this task find a context.
            _contextAccessor.Context ??= new EventIndexingGraphSynchronizationContext();
            try
            {
                // Only new types and minor or major changes are synced; events with any other
                // change component are ignored.
                var contentTypeEventsToSync = batchSavedEvent.SavedEvents
                    .Where(e => e.IsNew || e.Change is VersionComponent.Minor or VersionComponent.Major)
                    .ToArray();

                if (contentTypeEventsToSync.Length == 0)
                {
                    return;
                }

                await SyncContentTypes(contentTypeEventsToSync.Select(e => e.ContentType.Name));

                // Content is re-indexed only for major changes; new types and minor changes update
                // just the type definitions.
                var editedContentTypes = contentTypeEventsToSync.Where(e => e.Change == VersionComponent.Major).ToArray();

                HashSet<ContentReference> contentVersions = [];

                foreach (var contentTypeEvent in editedContentTypes)
                {
                    foreach (var contentUsage in _contentModelUsage.ListContentOfContentType(contentTypeEvent.ContentType))
                    {
                        contentVersions.Add(contentUsage.ContentLink);
                    }
                }

                if (contentVersions.Count > 0)
                {
                    var contentToIndex = contentVersions.SelectMany(_referenceResolver.VersionsAndReferencingContent).Distinct();

                    await _contentIndexer.IndexAsync(contentToIndex, true);
                }
            }
            catch (Exception ex)
            {
                _logger.SyncFailure(ex.Message, ex);
                _loggingSender.Send(MessageType.ContentType, "Exception: " + ex.Message,
                    ex.StackTrace, MessageLevel.Error);
            }
        });
    }

    /// <summary>
    /// Logs a failed response only when it carries an error, and logs and sends exceptions without
    /// rethrowing, so the caller goes on to re-index content.
    /// </summary>
    private async Task SyncContentTypes(IEnumerable<string> contentTypes)
    {
        try
        {
            var response = await _contentTypeIndexer.UpdateAsync(contentTypes);
            if (response.Result == Client.Responses.Result.Error && response.Error != null)
            {
                _logger.ServiceError(response.Error.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.SyncFailure("Failed to sync content types", ex);
            _loggingSender.Send(MessageType.ContentType, "Exception: " + ex.Message,
                ex.StackTrace, MessageLevel.Error);
        }
    }

    internal void CheckedInContent(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(CheckedInContent), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        // Check-in, rejection and approval requests use the defaults: indexed directly rather than
        // queued, and without other language versions.
        SyncIfNotSynced(e);
    }

    internal void RejectedContent(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(RejectedContent), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        SyncIfNotSynced(e);
    }

    internal void CheckedOutContent(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(CheckedOutContent), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        // Only content whose status is still CheckedOut is synced.
        if (e.Content is IVersionable c && c.Status == VersionStatus.CheckedOut)
        {
            SyncIfNotSynced(e);
        }
    }

    internal void RequestedApproval(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(RequestedApproval), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        SyncIfNotSynced(e);
    }

    internal void DeletingContentVersion(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(DeletingContentVersion), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        e.Items[CurrentLanguages] = _languageBranchProvider.GetLanguageBranches().ToArray();

        // Loads this version while it still exists; content that is not versionable is treated as
        // published.
        var content = _contentRepository.Get<IContent>(e.ContentLink);
        var publicStatus = (content is IVersionable versionable ? versionable.Status : VersionStatus.Published).ToExternal();

        // The delete model targets exactly this version: GUID, language, work id, public status
        // and variation, as a hard delete.
        var deletedContent = new DeletedContentVersion(
            content.ContentGuid,
            content.Language(),
            content.ContentLink.WorkID,
            publicStatus,
            content.Variation(),
            hardDeleted: true);

        e.Items[IndexIdsToDeleteKey] = new List<DeletedContentVersion> { deletedContent };

        // Records whether the deleted version is the common draft for its language and variation,
        // so that DeleteContentAsync can index whichever version becomes the common draft.
        var commonDraft = _contentVersionRepository.LoadCommonDraft(e.ContentLink, content.Language(), content.Variation());
        var isCommonDraft = commonDraft?.ContentLink.Equals(e.ContentLink) == true;
        e.Items[IsCommonDraftKey] = isCommonDraft;
    }

    internal void DeletedContentVersion(object sender, ContentEventArgs e)
    {
        _logger.EventTriggered(nameof(DeletedContentVersion), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        _taskRunner.RunAsync(async () =>
        {
            await DeleteContentAsync(e);
            await RemoveUnusedLanguageIndexesAsync(e);
        });
    }

    public Task HandleAsync(CommonDraftAssignedEvent eventData, EventContext context, CancellationToken cancellationToken = default)
    {
        using var _ = _logger.BeginEventIndexingScope();
        _logger.EventTriggered("CommonDraftAssigned", eventData.ContentLink);

        if (IsImporting())
        {
            return Task.CompletedTask;
        }

        _taskRunner.RunAsync(async () =>
        {
            // Both the new and the former common draft are queued, since each one's common-draft
            // state changed.
            await IndexContentItemsAsync([eventData.ContentLink, eventData.OriginalCommonDraft], true, false);
        });

        return Task.CompletedTask;
    }

    public EventIndexer(
        IContentTypeIndexer contentTypeIndexer,
        IContentIndexer contentIndexer,
        IContentRepository contentRepository,
        IContentVersionRepository contentVersionRepository,
        IContentReferenceResolver contentReferenceResolver,
        AncestorReferencesLoader ancestorReferencesLoader,
        IContentModelUsage contentModelUsage,
        IPermanentLinkMapper permanentLinkMapper,
        IContentReferenceResolver referenceResolver,
        ISyncClient client,
        ITaskRunner taskRunner,
        IContentLoader contentLoader,
        IContentBindingLoader contentBindingLoader,
        MediaInfoStore mediaInfoStore,
        LanguageBranchProvider languageBranchProvider,
        ISmoothRebuildStateStore smoothRebuildStateStore,
        IContentEventSourceResolver eventSourceResolver,
        IIndexingEvaluator indexingEvaluator,
        IContentSizeTracker contentSizeTracker,
        IGraphSynchronizationContextAccessor contextAccessor,
        IOptionsMonitor<GraphCmsOptions> cmsGraphOptions,
        ILoggingSender loggingSender,
        ILogger<EventIndexer> logger)
    {
        _contentTypeIndexer = contentTypeIndexer;
        _contentIndexer = contentIndexer;
        _contentRepository = contentRepository;
        _contentVersionRepository = contentVersionRepository;
        _contentReferenceResolver = contentReferenceResolver;
        _ancestorReferencesLoader = ancestorReferencesLoader;
        _contentModelUsage = contentModelUsage;
        _permanentLinkMapper = permanentLinkMapper;
        _referenceResolver = referenceResolver;
        _client = client;
        _taskRunner = taskRunner;
        _contentLoader = contentLoader;
        _contentBindingLoader = contentBindingLoader;
        _mediaInfoStore = mediaInfoStore;
        _languageBranchProvider = languageBranchProvider;
        _smoothRebuildStateStore = smoothRebuildStateStore;
        _eventSourceResolver = eventSourceResolver;
        _indexingEvaluator = indexingEvaluator;
        _contentSizeTracker = contentSizeTracker;
        _contextAccessor = contextAccessor;
        _loggingSender = loggingSender;
        _logger = logger;
        _cmsGraphOptions = cmsGraphOptions;
    }

    /// <summary>
    /// Every handler except PagesConverted, ImportCompleted and the content source handler checks
    /// this first; imported content is indexed all at once in ImportCompleted.
    /// </summary>
    public bool IsImporting()
    {
        return _eventSourceResolver.Resolve() == ContentEventSource.Import;
    }

    private void SyncAllContentTypesInBackground()
    {
        _taskRunner.RunAsync(SyncAllContentTypesAsync);
    }

    /// <summary>
    /// Rebuilds all content type definitions; errors are handled the same way as in
    /// SyncContentTypes.
    /// </summary>
    private async Task SyncAllContentTypesAsync()
    {
        try
        {
            var response = await _contentTypeIndexer.IndexFullAsync();
            if (response.Result == Client.Responses.Result.Error && response.Error != null)
            {
                _logger.ServiceError(response.Error.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.SyncFailure("Failed to sync content types", ex);
            _loggingSender.Send(MessageType.ContentType, "Exception: " + ex.Message,
                ex.StackTrace, MessageLevel.Error);
        }
    }

    /// <summary>
    /// Several handlers may run with the same args, and the HasSynced entry lets only the first one
    /// sync. The flag is set once the background work is scheduled, not when it finishes.
    /// </summary>
    internal void SyncIfNotSynced(ContentEventArgs e, bool useQueue = false, bool syncLanguageVersions = false, bool fromPublished = false)
    {
        if (e.Items[HasSyncedKey] != null)
        {
            return;
        }

        SyncContent(e, useQueue: useQueue, syncLanguageVersions, fromPublished);
        e.Items[HasSyncedKey] = true;
    }

    private void SyncContent(ContentEventArgs e, bool useQueue = true, bool syncLanguageVersions = false, bool fromPublishedContentEvent = false)
    {
        _taskRunner.RunAsync(async () =>
        {
            try
            {
                var content = e.Content;
                // Only save args carry a status transition; all other args are skipped.
                if (content == null || e is not SaveContentEventArgs saveContentEvent)
                {
                    return;
                }

                var taskResponses = new List<Task>();
                var statusTransition = saveContentEvent.Transition;
                var syncMode = _cmsGraphOptions.CurrentValue.ContentVersionSynchronizationMode;

                // Re-indexes when the target status is one the sync mode covers.
                if (syncMode.IsStatusSupported(statusTransition.NextStatus))
                {
                    ResyncContent(e, taskResponses, useQueue, statusTransition, fromPublishedContentEvent, syncLanguageVersions);
                }

                // Separately, removes the index entry for the status being left; this delete runs
                // alongside the re-index tasks.
                if (MustDeleteDrafts(syncMode, statusTransition))
                {
                    var deleteModel = new DeletedContentVersion(content.ContentGuid, content.Language(), content.ContentLink.WorkID,
                        statusTransition.CurrentStatus.ToExternal(), content.Variation(), true);
                    taskResponses.Add(DeleteInIsolatedContext(deleteModel));
                }

                // Waits for every task, so a failure in any of them reaches the catch below.
                await Task.WhenAll(taskResponses);
            }
            catch (Exception ex)
            {
                _logger.SyncFailure("Failed to sync content", ex);
                _loggingSender.Send(MessageType.ContentType, "Exception: " + ex.Message,
                    ex.StackTrace, MessageLevel.Error);
            }
        });
    }

    private void ResyncContent(ContentEventArgs e, List<Task> taskResponses, bool useQueue,
        StatusTransition statusTransition, bool fromPublishedContentEvent, bool syncLanguageVersions)
    {
        if (e.Content == null)
        {
            return;
        }

        // The saved version itself is always scheduled, before any related content.
        taskResponses.Add(IndexContentItemAsync(e.Content.ContentLink, useQueue, true));

        SyncCommonDraftIfNeeded(statusTransition, useQueue, e.Content, taskResponses);

        // True only when PublishingContent stored a true flag for these args.
        bool hasUrlSegmentChanged = e.Items[HasUrlSegmentChangedKey] is bool b && b;

        // default to only re-index referencing content for content pointing at this content
        var typeOfProperty = ReferencingPropertyTypes.Content;

        // A new route segment affects descendants, so they are re-indexed and referencing content
        // widens to all property types.
        if (hasUrlSegmentChanged)
        {
            SyncDescendants(e.Content, taskResponses);
            // Reindex any content linking to this content
            typeOfProperty = ReferencingPropertyTypes.All;
        }

        if (ShouldReIndexReferencing(statusTransition, e.Content))
        {
            SyncReferencingContent(e.Content, useQueue, typeOfProperty, taskResponses);
        }

        SyncOtherVersions(statusTransition, useQueue, syncLanguageVersions, fromPublishedContentEvent, e.Content, taskResponses);
    }


    /// <summary>
    /// Referrers are re-indexed only when the option is on and the version is being published, or
    /// the content is not versionable, or it reports IsPendingPublish.
    /// </summary>
    private bool ShouldReIndexReferencing(StatusTransition statusTransition, IContent content)
    {
        if (!_cmsGraphOptions.CurrentValue.IndexReferencingContent)
        {
            return false;
        }

        if (statusTransition.NextStatus == VersionStatus.Published)
        {
            return true;
        }

        return content is not IVersionable versionable || versionable.IsPendingPublish;
    }

    private void SyncCommonDraftIfNeeded(
        StatusTransition statusTransition,
        bool useQueue,
        IContent content,
        List<Task> taskResponses)
    {
        // Pattern combinators bind tighter than ||, so this returns unless the current status is
        // Published or PreviouslyPublished and the next status is CheckedOut.
        if (statusTransition.CurrentStatus
            is not VersionStatus.Published
            and not VersionStatus.PreviouslyPublished
            || statusTransition.NextStatus != VersionStatus.CheckedOut)
        {
            return;
        }

        var currentDraft = _contentVersionRepository.Load(content.ContentLink);

        // A checked-out version that is not the common draft leaves the published version alone.
        if (!currentDraft.IsCommonDraft)
        {
            return;
        }

        var publishedContentVersion = _contentVersionRepository.LoadPublished(
            content.ContentLink,
            currentDraft.LanguageBranch);

        if (publishedContentVersion == null)
        {
            return;
        }

        // Re-indexes the published version of the draft's language together with the new common
        // draft; nothing happens if that language has no published version.
        taskResponses.Add(IndexContentItemAsync(publishedContentVersion.ContentLink, useQueue, true));
    }

    /// <summary>
    /// True when drafts are synced, the mode covers the old status, the status really changes, and
    /// the old status is not Published. For example, in a mode covering CheckedOut, CheckedOut to
    /// CheckedIn deletes the CheckedOut entry, while Published to anything never deletes.
    /// </summary>
    private static bool MustDeleteDrafts(ContentVersionSyncMode syncMode, StatusTransition statusTransition)
    {
        return syncMode.IsSyncDraft()
               && syncMode.IsStatusSupported(statusTransition.CurrentStatus)
               && statusTransition.CurrentStatus != statusTransition.NextStatus
               && statusTransition.CurrentStatus != VersionStatus.Published;
    }

    /// <summary>
    /// Sends other published versions directly and queues the remaining versions. After a publish
    /// in All mode it also refreshes the newest previously published version, whose status the
    /// publish changed.
    /// </summary>
    private void SyncOtherVersions(StatusTransition statusTransition, bool useQueue, bool syncLanguageVersion, bool fromPublishedContentEvent, IContent content, List<Task> taskResponses)
    {
        CalculateContentToResync(syncLanguageVersion, fromPublishedContentEvent, content, out var contentToSync, out var contentToQueue);

        if (contentToSync.Count != 0)
        {
            taskResponses.Add(IndexContentItemsAsync(contentToSync, false, true));
        }

        if (contentToQueue.Count != 0)
        {
            taskResponses.Add(IndexContentItemsAsync(contentToQueue, true, true));
        }

        var syncMode = _cmsGraphOptions.CurrentValue.ContentVersionSynchronizationMode;

        if (statusTransition.NextStatus == VersionStatus.Published && syncMode == ContentVersionSyncMode.All)
        {
            ResyncPreviouslyPublishedVersion(content, useQueue, taskResponses);
        }
    }

    private void ResyncPreviouslyPublishedVersion(IContent content, bool useQueue, List<Task> taskResponses)
    {
        var previouslyPublished = GetPreviouslyPublished(content);
        if (previouslyPublished != null)
        {
            taskResponses.Add(IndexContentItemAsync(previouslyPublished.ContentLink, useQueue, true));
        }
    }

    /// <summary>
    /// Both lists stay empty unless language versions were requested. After a publish,
    /// contentToSync gets the other published versions, and contentToQueue gets every other
    /// resolved version except those. For example, with resolved versions en 5 (this one), sv 7
    /// published and en 6 draft, the sync list is [7] and the queue list is [6].
    /// </summary>
    private void CalculateContentToResync(bool syncLanguageVersions, bool fromContentPublishedEvent, IContent content, out List<IndexableContentReference> contentToSync, out List<IndexableContentReference> contentToQueue)
    {
        contentToSync = new List<IndexableContentReference>();
        contentToQueue = new List<IndexableContentReference>();

        if (!syncLanguageVersions)
        {
            return;
        }

        if (fromContentPublishedEvent)
        {
            var publishedVersions = _contentVersionRepository.List(new BatchVersionFilter
            {
                ContentLinks = new[] { content.ContentLink },
                Statuses = new[] { VersionStatus.Published }
            });

            contentToSync = publishedVersions.Select(x => x.ContentLink)
                .Where(x => !x.Equals(content.ContentLink))
                .Select(x => (IndexableContentReference)x)
                .ToList();
        }

        // Except relies on IndexableContentReference equality, so a version already in
        // contentToSync is not queued a second time.
        contentToQueue = _contentReferenceResolver.Versions(content.ContentLink)
            .Where(x => !x.Equals((IndexableContentReference)content.ContentLink))
            .Except(contentToSync)
            .ToList();
    }

    private void SyncDescendants(IContent content, List<Task> taskResponses)
    {
        // Resolves descendants to versions in batches of 100 references; the chain is lazy, so
        // versions are resolved only when the indexer enumerates it.
        var descendents = _referenceResolver.Descendants(content.ContentLink).Chunk(ParallelReferenceProducer.ListingChunkSize)
            .SelectMany(_referenceResolver.Versions);

        if (_cmsGraphOptions.CurrentValue.IndexReferencingContent)
        {
            // Reindex any content linking to descendents
            descendents = descendents.Concat(_referenceResolver.ReferencingContentToDescendants(content.ContentLink, ReferencingPropertyTypes.All, _cmsGraphOptions.CurrentValue.MaxLevelsOfReferencingContent));
        }
        // Queued, because a subtree can be large.
        taskResponses.Add(IndexContentItemsAsync(descendents, true, true));
    }

    /// <summary>
    /// Splits referrers into direct ones (level 1) and the rest up to MaxLevels. Each group is
    /// queued when the caller asks for it or when it holds more than 100 items, and is sent
    /// directly otherwise. For example, with maxLevels 3, useQueue false, 40 direct and 250 further
    /// referrers, the 40 go directly and the 250 are queued.
    /// </summary>
    private void SyncReferencingContent(IContent content, bool useQueue, ReferencingPropertyTypes typeOfProperty, List<Task> taskResponses)
    {
        var maxLevels = _cmsGraphOptions.CurrentValue.MaxLevelsOfReferencingContent;

        // A maxLevels of zero or less skips referencing content altogether.
        if (maxLevels > 0)
        {
            var firstLevel = _referenceResolver.ReferencingContent(content.ContentLink, typeOfProperty, 1).ToArray();

            if (firstLevel.Length != 0)
            {
                taskResponses.Add(IndexContentItemsAsync(firstLevel, firstLevel.Length > 100 || useQueue, true));
            }

            // Higher levels are looked up only when there is at least one direct referrer.
            if (firstLevel.Length != 0 && maxLevels > 1)
            {
                // Resolves every level up to maxLevels and subtracts the first, so direct
                // referrers are not indexed twice.
                var higherLevels = _referenceResolver.ReferencingContent(content.ContentLink, typeOfProperty, maxLevels)
                    .Except(firstLevel)
                    .ToArray();

                if (higherLevels.Length != 0)
                {
                    taskResponses.Add(IndexContentItemsAsync(higherLevels, higherLevels.Length > 100 || useQueue, true));
                }
            }
        }
    }
    private Task IndexContentItemAsync(ContentReference contentReference, bool useQueue = true, bool useIsolatedContext = false)
    {
        return IndexContentItemsAsync([contentReference], useQueue, useIsolatedContext);
    }

    /// <summary>
    /// Converts each ContentReference with the IndexableContentReference cast before indexing.
    /// </summary>
    private Task IndexContentItemsAsync(IEnumerable<ContentReference> contentReferences, bool useQueue = true, bool useIsolatedContext = false)
    {
        return IndexContentItemsAsync(contentReferences.Select(x => (IndexableContentReference)x), useQueue, useIsolatedContext);
    }
    private async Task IndexContentItemsAsync(IEnumerable<IndexableContentReference> contentReference, bool useQueue = true, bool useIsolatedContext = false)
    {
        // With isolation the indexer runs inside a context from the task runner, disposed once
        // indexing completes; otherwise the shared no-op disposable keeps the same using shape.
        using (useIsolatedContext ? _taskRunner.CreateIsolatedContext() : NullDisposable.Instance)
        {
            await _contentIndexer.IndexAsync(contentReference, useQueue);
        }
    }

    /// <summary>
    /// Shared by language and version deletion. It picks the delete call by the list type stored
    /// under IndexIdsToDelete, queues the recorded referrers in the current context, and, when a
    /// common draft was deleted, indexes the version that is now the common draft.
    /// </summary>
    private async Task DeleteContentAsync(ContentEventArgs e)
    {
        if (e.Items[IndexIdsToDeleteKey] is IList<DeletedContentVersion> deletedContentVersions)
        {
            //content version deleted event
            RemoveFromSizeTracker(deletedContentVersions);
            await _contentIndexer.DeleteAsync(deletedContentVersions);
        }
        else if (e.Items[IndexIdsToDeleteKey] is IList<DeletedContent> deletedContent)
        {
            //content or content language deleted event
            RemoveFromSizeTracker(deletedContent);
            await _contentIndexer.DeleteAsync(deletedContent);
        }

        if (e.Items[ReferenceIndexKey] is IEnumerable<IndexableContentReference> referencedContent)
        {
            await IndexContentItemsAsync(referencedContent, true);
        }

        if (e.Items[IsCommonDraftKey] is true)
        {
            var latestContent = e.Content;
            // Looks up the new common draft by the reference without a version, using the language
            // and variation of e.Content.
            var commonDraft = _contentVersionRepository.LoadCommonDraft(e.ContentLink.ToReferenceWithoutVersion(), latestContent.Language(), latestContent.Variation());
            if (commonDraft is not null)
            {
                await IndexContentItemAsync(commonDraft.ContentLink, true);
            }
        }
    }

    private async Task DeleteInIsolatedContext(DeletedContentVersion deleteModel)
    {
        // In isolated context for multi-threading issue
        using (_taskRunner.CreateIsolatedContext())
        {
            await _contentIndexer.DeleteAsync([deleteModel]);
        }
    }

    /// <summary>
    /// Version deletions clear size entries with a null locale, while DeletedContent passes its
    /// locale, which is null for whole-content deletes and set for language deletes.
    /// </summary>
    private void RemoveFromSizeTracker(IEnumerable<DeletedContentVersion> items)
    {
        foreach (var item in items)
        {
            _contentSizeTracker.Remove(item.Id, item.Version, null);
        }
    }

    private void RemoveFromSizeTracker(IEnumerable<DeletedContent> items)
    {
        foreach (var item in items)
        {
            _contentSizeTracker.Remove(item.Id, item.Version, item.Locale);
        }
    }

    /// <summary>
    /// Lazily builds one delete model per version. Non-versionable content gets Published or Draft
    /// according to UsePublishStatusAsFallbackInId, and a fallback language on the reference
    /// overrides the content's own language.
    /// </summary>
    private IEnumerable<DeletedContentVersion> GetItemsToDelete(IEnumerable<IndexableContentReference> contentVersions)
    {
        return contentVersions.Select(v =>
        {
            var content = _contentRepository.Get<IContent>(v.ContentReference);
            var publicStatus = content is IVersionable versionable
                ? versionable.Status.ToExternal()
                : _cmsGraphOptions.CurrentValue.UsePublishStatusAsFallbackInId
                    ? PublicVersionStatus.Published
                    : PublicVersionStatus.Draft;

            return new DeletedContentVersion(content.ContentGuid, v.FallbackForLanguage ?? content.Language(),
                content.ContentLink.WorkID, publicStatus, content.Variation());
        });
    }

    private IContent GetPreviouslyPublished(IContent content)
    {
        var previouslyPublished = _contentVersionRepository.List(new BatchVersionFilter
        {
            ContentLinks = new[] { content.ContentLink },
            Statuses = new[] { VersionStatus.PreviouslyPublished }
        });

        // Picks the most recently saved PreviouslyPublished version, or null when there is none.
        var latestOfPreviouslyPublished = previouslyPublished.OrderByDescending(x => x.Saved).FirstOrDefault();
        return latestOfPreviouslyPublished != null ? _contentRepository.Get<IContent>(latestOfPreviouslyPublished.ContentLink) : null;
    }

    /// <summary>
    /// Closes the index of each language found in the snapshot but not in the current list; for
    /// example, [en, sv, de] before and [en, sv] now closes de. Without a snapshot nothing is
    /// closed, and names are compared with ordinal, case-sensitive string equality.
    /// </summary>
    private async Task RemoveUnusedLanguageIndexesAsync(ContentEventArgs e)
    {
        IEnumerable<string> removedLanguages = [];

        if (e.Items[CurrentLanguages] is IEnumerable<string> oldLanguages)
        {
            IEnumerable<string> currentLanguages = _languageBranchProvider.GetLanguageBranches();
            removedLanguages = oldLanguages.Except(currentLanguages).ToArray();
        }

        foreach (var removedLanguage in removedLanguages)
        {
            _logger.Message($"Deleting content index for language '{removedLanguage}' since there is no content in that language.");
            await _client.CloseIndexByLanguageAsync(removedLanguage, _smoothRebuildStateStore.GetState().IsActive);
        }
    }

    public async Task HandleAsync(ContentSourceItemsEvent eventData, EventContext context, CancellationToken cancellationToken = default)
    {
        using var _ = _logger.BeginEventIndexingScope();

        // Maps the changed external items to their content bindings; if none of them is bound,
        // nothing is indexed.
        var bindings = (await _contentBindingLoader.ListAsync(
            eventData.ItemChanges.Select(i => i.ExternalIdentifier),
            cancellationToken
        )).ToList();

        if (bindings.Count <= 0)
        {
            return;
        }

        // Each owning content is handled once, even when several changed items bind to it.
        ResyncBoundedContent(bindings.Select(b => b.Owner).ToHashSet());
    }

    private void ResyncBoundedContent(HashSet<ContentReference> contentVersions)
    {
        _taskRunner.RunAsync(async () =>
        {
            _contextAccessor.Context ??= new EventIndexingGraphSynchronizationContext();
            try
            {
                // Queues the owners first, in the current context.
                await IndexContentItemsAsync(contentVersions);

                // Loads the owners with fallback to the master language, and only those that come
                // back published are expanded further.
                var contents = _contentLoader.GetItems(contentVersions, new LoaderOptions { LanguageLoaderOption.FallbackWithMaster() });

                foreach (var publishedVersion in contents.Where(IsPublished))
                {
                    // Finds the other versions in the same language that are not previously
                    // published and carry a variation, leaving out owners already indexed above.
                    var contentsToIndex = _referenceResolver.MatchingVersions(publishedVersion.ContentLink.CreateWritableClone(), v =>
                        ShouldSyncStatus(v.Status)
                        && IsSameLanguage(v.LanguageBranch, publishedVersion.LanguageBranch())
                        && !string.IsNullOrEmpty(v.Variation))
                        .Where(c => !contentVersions.Contains(c))
                        .ToArray();

                    List<Task> indexingTasks = [];

                    // This ensures that we always index the published version first, so that a stale eventual consistency node has the
                    // published version available if we index synchronously
                    if (contentsToIndex.Length > 0)
                    {
                        indexingTasks.Add(IndexContentItemsAsync(contentsToIndex, true, true));
                    }

                    // Queues referrers of every property type up to the configured level.
                    SyncReferencingContent(publishedVersion, true, ReferencingPropertyTypes.All, indexingTasks);

                    // Waits per owner, so owners are expanded one after another.
                    await Task.WhenAll(indexingTasks);
                }
            }
            catch (Exception ex)
            {
                _logger.SyncFailure(ex.Message, ex);
                _loggingSender.Send(MessageType.ContentType, "Exception: " + ex.Message,
                    ex.StackTrace, MessageLevel.Error);
            }
        });
    }

    /// <summary>
    /// Content that is not versionable counts as published.
    /// </summary>
    private bool IsPublished(IContent content) =>
        content is not IVersionable versionable || versionable.Status == VersionStatus.Published;

    private bool IsSameLanguage(string? first, string? second)
    {
        // Null and empty count as the same language; otherwise the comparison ignores case, so
        // "EN" matches "en".
        if (string.IsNullOrEmpty(first) && string.IsNullOrEmpty(second))
        {
            return true;
        }

        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    private bool ShouldSyncStatus(VersionStatus status) =>
        status != VersionStatus.PreviouslyPublished;

    internal void ImportCompleted(ITransferContext transferContext, DataImporterContextEventArgs e)
    {
        _taskRunner.RunAsync(async () =>
        {
            // Resolves the imported GUIDs to content, drops GUIDs without a mapping, and sorts the
            // links by ID.
            var importedContentLinks =
                _permanentLinkMapper.Find(transferContext.LinkGuidMap.Values)
                    .Where(m => m != null)
                    .Select(m => m.ContentReference)
                    .OrderBy(c => c.ID)
                    .ToArray();

            _logger.ImportCompleted(transferContext.ContentTypes.Count, importedContentLinks.Length);

            // Content type definitions are updated before any imported content is indexed.
            if (transferContext.ContentTypes.Count > 0)
            {
                await _contentTypeIndexer.UpdateAsync(transferContext.ContentTypes.Select(c => c.Name));
            }

            if (importedContentLinks.Length != 0)
            {
                // Every version of each imported item is indexed, not just the one that was
                // imported.
                var allVersionsOfImportedContent = _referenceResolver.Versions(importedContentLinks).ToArray();
                await IndexContentItemsAsync(allVersionsOfImportedContent);
                if (_cmsGraphOptions.CurrentValue.ExtractTextFromMediaData)
                {
                    await ExtractImportedMediaAndIndexAsync(allVersionsOfImportedContent);
                }
            }
        });
    }

    /// <summary>
    /// Extracts Media metadata for imported media and indexes the affected versions again
    /// once text extraction has finished, so that the media data fields are indexed
    /// with their extracted text.
    /// </summary>
    private async Task ExtractImportedMediaAndIndexAsync(IndexableContentReference[] importedVersions)
    {
        // Several versions can share a reference, so duplicates are removed before the items are
        // loaded, and only media items are kept.
        var importedMedia = _contentLoader
            .GetItems(importedVersions.Select(x => x.ContentReference).Distinct(), new LoaderOptions())
            .OfType<IContentMedia>()
            .ToArray<IContentMedia>();

        if (importedMedia.Length == 0)
        {
            return;
        }

        var withText = await _mediaInfoStore.ExtractImportedAsync(importedMedia);

        if (withText.Count == 0)
        {
            return;
        }

        // Only versions whose media actually received text are indexed a second time.
        var withTextKeys = withText.Select(m => m.ContentLink).ToHashSet();
        await IndexContentItemsAsync(importedVersions.Where(v => withTextKeys.Contains(v.ContentReference)).ToArray());
    }

    /// <summary>
    /// Re-indexes the versions of a Media whose extracted text was updated outside
    /// of a normal save, so the new data reaches the index.
    /// </summary>
    internal Task IndexAfterTextExtractionAsync(IContentMedia media)
    {
        // Skips the work when event indexing is off, an import is running, or the evaluator
        // rejects this media.
        if (!_cmsGraphOptions.CurrentValue.EventIndexingEnabled || IsImporting() || !_indexingEvaluator.ShouldIndex(media))
        {
            return Task.CompletedTask;
        }

        // The Media's binary storage id, used to limit re-indexing to the versions that actually
        // carry this media data record.
        var binaryId = media.BinaryData.ID;

        var versions = _referenceResolver.MatchingVersions(media.ContentLink.ToReferenceWithoutVersion()).ToArray();
        // Keeps only the versions whose binary has the same ID, so versions pointing at other
        // uploads are left alone.
        var sameBinary = _contentLoader.GetItems(versions.Select(x => x.ContentReference).Distinct(), new LoaderOptions())
            .OfType<IContentMedia>()
            .Where(m => m.BinaryData?.ID == binaryId)
            .Select(m => m.ContentLink)
            .ToHashSet();

        // Queued and isolated; the returned task lets the caller wait for the indexing.
        return IndexContentItemsAsync(versions.Where(v => sameBinary.Contains(v.ContentReference)).ToArray(), true, true);
    }

    /// <summary>
    /// Handles a content security descriptor save by indexing (or deleting) every item
    /// that lives at or below the changed node.
    /// </summary>
    internal void ContentSecuritySaved(object sender, EPiServer.DataAbstraction.ContentSecurityEventArg e)
    {
        _logger.EventTriggered(nameof(ContentSecuritySaved), e.ContentLink);

        if (IsImporting())
        {
            return;
        }

        // Saves that leave the access entries unchanged according to the comparer are ignored.
        if (AccessControlEntryListComparer.Instance.Equals(e.ContentSecurityDescriptor?.Entries, e.PreviousContentSecurityDescriptor?.Entries))
        {
            return;
        }

        EnqueueSecurityIndexing(e.ContentLink);
    }

    /// <summary>
    /// Under the lock, the new task captures the current tail for this ID and becomes the new tail,
    /// so a later save for the same ID waits for the earlier one. For example, with saves A and
    /// then B on ID 12, B's task awaits A's.
    /// </summary>
    private void EnqueueSecurityIndexing(ContentReference contentLink)
    {
        lock (_securityIndexingChains)
        {
            _securityIndexingChains.TryGetValue(contentLink.ID, out var previous);

            var task = _taskRunner.RunAsync(() => ProcessSecurityChangeAsync(contentLink, previous));
            _securityIndexingChains[contentLink.ID] = task;

            // Once a task ends, its entry is removed only if it is still the tail; in the example,
            // A's continuation finds B and leaves the entry in place.
            task.ContinueWith(
                completed => ReleaseSecurityIndexingChain(contentLink.ID, completed),
                TaskScheduler.Default);
        }
    }

    private void ReleaseSecurityIndexingChain(int contentId, Task completed)
    {
        lock (_securityIndexingChains)
        {
            if (_securityIndexingChains.TryGetValue(contentId, out var current) && ReferenceEquals(current, completed))
            {
                _securityIndexingChains.Remove(contentId);
            }
        }
    }

    private async Task ProcessSecurityChangeAsync(ContentReference contentLink, Task? previous)
    {
        if (previous != null)
        {
            // Waits for the previous security change on this ID before reading descendants.
            await previous;
        }

        List<ContentReference> descendants = new();
        List<DeletedContent> toDelete = new();
        // Checks the first resolved version of each descendant. If it loads and the evaluator now
        // rejects it, the content GUID is deleted; otherwise all of the descendant's versions are
        // re-indexed.
        foreach (var child in _referenceResolver.Descendants(contentLink))
        {
            var versionReference = _referenceResolver.Versions(child).FirstOrDefault();
            // An empty version list gives a null reference here, and such a descendant goes to the
            // re-index list.
            if (versionReference.ContentReference != null
                && _contentLoader.TryGet<IContent>(versionReference.ContentReference, out var current)
                && !_indexingEvaluator.ShouldIndex(current))
            {
                toDelete.Add(new DeletedContent(current.ContentGuid));
            }
            else
            {
                descendants.Add(child);
            }
        }

        if (descendants.Count > 0)
        {
            await IndexContentItemsAsync(descendants.SelectMany(_referenceResolver.Versions), true, false);
        }

        if (toDelete.Count > 0)
        {
            await _contentIndexer.DeleteAsync(toDelete);
        }
    }

    /// <summary>
    /// Does nothing when disposed; a single shared instance serves every call that is not isolated.
    /// </summary>
    private class NullDisposable : IDisposable
    {
        public static IDisposable Instance { get; } = new NullDisposable();
        public void Dispose()
        {
        }
    }
}
