/*
 * Connects content-system events to the event indexer at startup and disconnects them at shutdown,
 * so that edits, publishing, deletion, moves, language changes, permission changes, page-type
 * conversions, project items and imports reach the indexer. Initialize resolves services and
 * registers handlers, and only when an EventIndexer is registered and event indexing is enabled.
 * Each handler is built once and kept in a field, because unsubscribing needs the same delegate
 * instance that was subscribed. Every handler runs through one wrapper that opens a logging scope
 * and makes sure a synchronization context is set while the indexer method runs.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Enterprise;
using EPiServer.Enterprise.Transfer;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Initialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Cms.Logging;

namespace Dalnonix.Graph.Cms.Events;

[ModuleDependency(typeof(CmsCoreInitialization))]
[ModuleDependency(typeof(MediaDataTextExtractionInitialization))]
internal sealed class EventIndexingInitialization : IInitializableModule
{
    private IContentEvents _contentEvents;
    private IContentSecurityEvents _contentSecurityEvents;
    private IDataImportEvents _dataImportEvents;
    private IOptionsMonitor<GraphCmsOptions> _cmsGraphOptions;
    private EventIndexer _eventIndexer;
    private IGraphSynchronizationContextAccessor _contextAccessor;
    private ILogger<EventIndexingInitialization> _logger;
    /// <summary>
    /// Set only at the end of RegisterEventHandlersForIndexing. Uninitialize uses it to skip
    /// unsubscribing when Initialize returned early or indexing was disabled.
    /// </summary>
    private bool _eventsRegistered;

    #region EventHandlers

    /// <summary>
    /// A new lambda would never equal the delegate that was subscribed, so `-=` would silently
    /// remove nothing. These fields keep the exact instances for
    /// UnRegisterEventHandlersForIndexing.
    /// </summary>
    private EventHandler<ContentEventArgs> _checkedOutContentHandler;
    private EventHandler<ContentEventArgs> _requestedApprovalHandler;
    private EventHandler<ContentEventArgs> _rejectedContentHandler;
    private EventHandler<ContentEventArgs> _deletingContentVersionHandler;
    private EventHandler<ContentEventArgs> _deletedContentVersionHandler;
    private EventHandler<ContentEventArgs> _checkedInContentHandler;
    private EventHandler<ContentEventArgs> _publishingContentHandler;
    private EventHandler<ContentEventArgs> _publishedContentHandler;
    private EventHandler<DeleteContentEventArgs> _deletingContentHandler;
    private EventHandler<DeleteContentEventArgs> _deletedContentHandler;
    private EventHandler<ContentEventArgs> _movedContentHandler;
    private EventHandler<ContentEventArgs> _creatingContentHandler;
    private EventHandler<ContentEventArgs> _createdContentHandler;
    private EventHandler<ContentEventArgs> _creatingContentLanguageHandler;
    private EventHandler<ContentEventArgs> _createdContentLanguageHandler;
    private EventHandler<ContentEventArgs> _deletingContentLanguageHandler;
    private EventHandler<ContentEventArgs> _deletedContentLanguageHandler;
    private EventHandler<ContentSecurityEventArg> _contentSecuritySavedHandler;
    private EventHandler<ConvertedPageEventArgs> _pagesConvertedHandler;
    private ImportingEventHandler _importCompletedHandler;
    private EventHandler<ProjectItemsEventArgs> _changesetItemsSavedHandler;
    private EventHandler<ProjectItemsEventArgs> _changesetItemsDeletedHandler;

    #endregion

    /// <summary>
    /// GetService returns null when EventIndexer is not registered. The module then stays inert
    /// with all fields null, and Uninitialize is still safe because _eventsRegistered remains
    /// false.
    /// </summary>
    public void Initialize(InitializationEngine context)
    {
        _eventIndexer = context.Services.GetService<EventIndexer>();

        if (_eventIndexer is null)
            return;

        _cmsGraphOptions = context.Services.GetRequiredService<IOptionsMonitor<GraphCmsOptions>>();
        _contentEvents = context.Services.GetRequiredService<IContentEvents>();
        _contentSecurityEvents = context.Services.GetRequiredService<IContentSecurityEvents>();
        _dataImportEvents = context.Services.GetRequiredService<IDataImportEvents>();
        _eventIndexer = context.Services.GetRequiredService<EventIndexer>();
        _contextAccessor = context.Services.GetRequiredService<IGraphSynchronizationContextAccessor>();
        _logger = context.Services.GetRequiredService<ILogger<EventIndexingInitialization>>();

        // The option is read once here at startup. If EventIndexingEnabled changes later, nothing
        // is registered or unregistered.
        if (_cmsGraphOptions.CurrentValue.EventIndexingEnabled)
        {
            RegisterEventHandlersForIndexing();
        }
    }

    public void Uninitialize(InitializationEngine context)
    {
        if (_eventsRegistered)
        {
            UnRegisterEventHandlersForIndexing();
        }
    }

    private void RegisterEventHandlersForIndexing()
    {
        // The six draft-lifecycle events (check-out, approval request, rejection, version
        // deletion, check-in) are hooked only when the configured mode's IsSyncDraft returns true.
        // Events for published content are hooked in every mode.
        if (_cmsGraphOptions.CurrentValue.ContentVersionSynchronizationMode is var syncMode && syncMode.IsSyncDraft())
        {
            _checkedOutContentHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.CheckedOutContent);
            _contentEvents.CheckedOutContent += _checkedOutContentHandler;

            _requestedApprovalHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.RequestedApproval);
            _contentEvents.RequestedApproval += _requestedApprovalHandler;

            _rejectedContentHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.RejectedContent);
            _contentEvents.RejectedContent += _rejectedContentHandler;

            _deletingContentVersionHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.DeletingContentVersion);
            _contentEvents.DeletingContentVersion += _deletingContentVersionHandler;

            _deletedContentVersionHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.DeletedContentVersion);
            _contentEvents.DeletedContentVersion += _deletedContentVersionHandler;

            _checkedInContentHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.CheckedInContent);
            _contentEvents.CheckedInContent += _checkedInContentHandler;
        }

        // Project item events are static events on ProjectRepository rather than instance events.
        // They stay subscribed for the process lifetime unless Uninitialize removes them.
        _changesetItemsSavedHandler = MakeEventHandler<ProjectItemsEventArgs>(_eventIndexer.ChangesetItemsSaved);
        ProjectRepository.ProjectItemsSaved += _changesetItemsSavedHandler;

        _changesetItemsDeletedHandler = MakeEventHandler<ProjectItemsEventArgs>(_eventIndexer.ChangesetItemsDeleted);
        ProjectRepository.ProjectItemsDeleted += _changesetItemsDeletedHandler;

        _publishingContentHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.PublishingContent);
        _contentEvents.PublishingContent += _publishingContentHandler;

        _publishedContentHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.PublishedContent);
        _contentEvents.PublishedContent += _publishedContentHandler;

        _deletingContentHandler = MakeEventHandler<DeleteContentEventArgs>(_eventIndexer.DeletingContent);
        _contentEvents.DeletingContent += _deletingContentHandler;

        _deletedContentHandler = MakeEventHandler<DeleteContentEventArgs>(_eventIndexer.DeletedContent);
        _contentEvents.DeletedContent += _deletedContentHandler;

        _movedContentHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.MovedContent);
        _contentEvents.MovedContent += _movedContentHandler;

        // Creating content and creating a language version share one indexer method. Their created
        // counterparts also share one, but each subscription still gets its own delegate instance
        // so it can be removed separately.
        _creatingContentHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.CreatingContentOrLanguage);
        _contentEvents.CreatingContent += _creatingContentHandler;

        _createdContentHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.CreatedContentOrLanguage);
        _contentEvents.CreatedContent += _createdContentHandler;

        _creatingContentLanguageHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.CreatingContentOrLanguage);
        _contentEvents.CreatingContentLanguage += _creatingContentLanguageHandler;

        _createdContentLanguageHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.CreatedContentOrLanguage);
        _contentEvents.CreatedContentLanguage += _createdContentLanguageHandler;

        _deletingContentLanguageHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.DeletingContentLanguage);
        _contentEvents.DeletingContentLanguage += _deletingContentLanguageHandler;

        _deletedContentLanguageHandler = MakeEventHandler<ContentEventArgs>(_eventIndexer.DeletedContentLanguage);
        _contentEvents.DeletedContentLanguage += _deletedContentLanguageHandler;

        _contentSecuritySavedHandler = MakeEventHandler<ContentSecurityEventArg>(_eventIndexer.ContentSecuritySaved);
        _contentSecurityEvents.ContentSecuritySaved += _contentSecuritySavedHandler;

        _pagesConvertedHandler = MakeEventHandler<ConvertedPageEventArgs>(_eventIndexer.PagesConverted);
        PageTypeConverter.PagesConverted += _pagesConvertedHandler;

        // The import completion event uses ImportingEventHandler instead of EventHandler<T>. The
        // lambda is written by hand to match that signature and then calls the generic wrapper
        // directly with the transfer context as the sender.
        _importCompletedHandler = (ITransferContext transferContext, DataImporterContextEventArgs args) => MakeEventHandler<ITransferContext, DataImporterContextEventArgs>(transferContext, args, _eventIndexer.ImportCompleted);
        _dataImportEvents.Completed += _importCompletedHandler;

        // This flag is set last, after every subscription has succeeded.
        _eventsRegistered = true;
    }

    private void UnRegisterEventHandlersForIndexing()
    {
        // The six draft handlers are removed whenever registration created them, whatever the
        // current option value is.
        if (_checkedOutContentHandler != null)
        {
            _contentEvents.CheckedOutContent -= _checkedOutContentHandler;
            _contentEvents.RequestedApproval -= _requestedApprovalHandler;
            _contentEvents.RejectedContent -= _rejectedContentHandler;
            _contentEvents.DeletingContentVersion -= _deletingContentVersionHandler;
            _contentEvents.DeletedContentVersion -= _deletedContentVersionHandler;
            _contentEvents.CheckedInContent -= _checkedInContentHandler;
        }

        ProjectRepository.ProjectItemsSaved -= _changesetItemsSavedHandler;
        ProjectRepository.ProjectItemsDeleted -= _changesetItemsDeletedHandler;
        _contentEvents.PublishingContent -= _publishingContentHandler;
        _contentEvents.PublishedContent -= _publishedContentHandler;

        _contentEvents.DeletingContentLanguage -= _deletingContentLanguageHandler;
        _contentEvents.DeletedContentLanguage -= _deletedContentLanguageHandler;
        _contentEvents.MovedContent -= _movedContentHandler;
        _contentEvents.CreatingContent -= _creatingContentHandler;
        _contentEvents.CreatingContentLanguage -= _creatingContentLanguageHandler;
        _contentEvents.CreatedContentLanguage -= _createdContentLanguageHandler;
        _contentEvents.CreatedContent -= _createdContentHandler;
        _contentEvents.DeletingContent -= _deletingContentHandler;
        _contentEvents.DeletedContent -= _deletedContentHandler;

        _contentSecurityEvents.ContentSecuritySaved -= _contentSecuritySavedHandler;

        PageTypeConverter.PagesConverted -= _pagesConvertedHandler;

        _dataImportEvents.Completed -= _importCompletedHandler;
    }

    /// <summary>
    /// This adapts an indexer method taking (object, T) into an EventHandler&lt;T&gt;. Each call of
    /// the returned delegate goes through the two-parameter wrapper below.
    /// </summary>
    private EventHandler<T> MakeEventHandler<T>(Action<object, T> handler)
    {
        return (sender, eventArgs) => MakeEventHandler<object, T>(sender, eventArgs, handler);
    }

    /// <summary>
    /// Every indexer call runs inside a logging scope and with a non-null synchronization context.
    /// The wrapper creates an EventIndexingGraphSynchronizationContext only when none is present.
    /// </summary>
    private void MakeEventHandler<TSender, TEventArgs>(TSender sender, TEventArgs eventArgs, Action<TSender, TEventArgs> handler)
    {
        using var scope = _logger.BeginEventIndexingScope();

        var changedContext = false;

        // When a context is already set, for example by an enclosing operation or a nested event
        // on the same accessor, it is reused and left untouched.
        if (_contextAccessor.Context == null)
        {
            _contextAccessor.Context = new EventIndexingGraphSynchronizationContext();
            changedContext = true;
        }

        try
        {
            handler.Invoke(sender, eventArgs);
        }
        finally
        {
            // The context is cleared only when this call created it, even when the handler
            // throws. An outer context therefore survives nested event handling. For example, if
            // PublishingContent runs with no context, one is created, the handler runs, and the
            // context is reset to null.
            if (changedContext)
            {
                _contextAccessor.Context = null;
            }
        }
    }
}
