/*
 * Watches CMS content events so that when media content is created, gets a new language or is
 * saved, text is pulled from the file in the background and the item is reindexed. Initialize
 * resolves its services and attaches the handlers only when the indexer service exists and the
 * option is on. Uninitialize detaches them only if that happened. Each event is filtered and
 * marked in its Items bag, then passed to a task runner that runs ExtractAndIndexAsync.
 */
using System;
using System.Threading.Tasks;

using EPiServer;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Events;
using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Cms.Media;

namespace Dalnonix.Graph.Cms;

[ModuleDependency(typeof(EPiServer.Initialization.CmsCoreInitialization))]
internal sealed partial class MediaDataTextExtractionInitialization : IInitializableModule
{
    private EventIndexer? _eventIndexer;
    private MediaInfoStore? _mediaInfoStore;
    private ITaskRunner? _taskRunner;
    private IContentEvents? _contentEvents;
    private IOptionsMonitor<GraphCmsOptions>? _cmsGraphOptions;
    private ILogger<MediaDataTextExtractionInitialization>? _logger;
    /// <summary>
    /// Set only after all three handlers are attached, so Uninitialize detaches only handlers that
    /// Initialize added.
    /// </summary>
    private bool _eventsRegistered;

    /// <summary>
    /// Key in the event's Items bag that marks extraction as already queued, so a handler run that
    /// sees the same args again queues no second job.
    /// </summary>
    private const string HasExtractedKey = "HasExtractedMediaContent";

    public MediaDataTextExtractionInitialization()
    {
    }

    /// <summary>
    /// Constructor exists for testing purpose only.
    /// </summary>
    internal MediaDataTextExtractionInitialization(
        EventIndexer eventIndexer,
        MediaInfoStore mediaInfoStore,
        ILogger<MediaDataTextExtractionInitialization> logger)
    {
        // This constructor leaves the options, task runner and content events unset, so only
        // ExtractAndIndexAsync can be used on such an instance, because the event handler
        // dereferences those fields.
        _eventIndexer = eventIndexer;
        _mediaInfoStore = mediaInfoStore;
        _logger = logger;
    }

    public void Initialize(InitializationEngine context)
    {
        // GetService is used here, not GetRequiredService, because a null indexer is a normal case
        // in which the module stays inert and subscribes to nothing.
        _eventIndexer = context.Services.GetService<EventIndexer>();

        if (_eventIndexer is null)
        {
            // Repository module is not loaded
            return;
        }

        _mediaInfoStore = context.Services.GetRequiredService<MediaInfoStore>();
        _taskRunner = context.Services.GetRequiredService<ITaskRunner>();
        _contentEvents = context.Services.GetRequiredService<IContentEvents>();
        _cmsGraphOptions = context.Services.GetRequiredService<IOptionsMonitor<GraphCmsOptions>>();
        _logger = context.Services.GetRequiredService<ILogger<MediaDataTextExtractionInitialization>>();

        // The option is read once at startup, and if it is off no handlers are attached, so a
        // later change to true cannot attach them.
        if (!_cmsGraphOptions.CurrentValue.ExtractTextFromMediaData)
        {
            return;
        }

        _contentEvents.CreatedContent += ExtractTextFromMediaData;
        _contentEvents.CreatedContentLanguage += ExtractTextFromMediaData;
        _contentEvents.SavedContent += ExtractTextFromMediaData;

        _eventsRegistered = true;
    }

    public void Uninitialize(InitializationEngine context)
    {
        if (!_eventsRegistered)
        {
            return;
        }

        _contentEvents!.CreatedContent -= ExtractTextFromMediaData;
        _contentEvents!.CreatedContentLanguage -= ExtractTextFromMediaData;
        _contentEvents!.SavedContent -= ExtractTextFromMediaData;
    }

    private void ExtractTextFromMediaData(object? sender, ContentEventArgs args)
    {
        // The option is checked again on every event because IOptionsMonitor can change at
        // runtime. Events raised during an import, args that are not save args, content that is
        // not IContentMedia and args already flagged are all skipped.
        if (!_cmsGraphOptions!.CurrentValue.ExtractTextFromMediaData
            || _eventIndexer!.IsImporting()
            || args is not SaveContentEventArgs { Content: IContentMedia contentMedia }
            || (args.Items[HasExtractedKey] as bool? ?? false))
        {
            return;
        }

        args.Items[HasExtractedKey] = true;
        // The job goes to the task runner and is not awaited, so the save event completes before
        // extraction runs, and failures show up only through the logging in ExtractAndIndexAsync.
        _taskRunner!.RunAsync(() => ExtractAndIndexAsync(contentMedia));
    }

    internal async Task ExtractAndIndexAsync(IContentMedia contentMedia)
    {
        bool hasExtracted;

        try
        {
            // Extraction and indexing have separate try blocks. An extraction failure returns
            // before indexing, indexing runs only when ExtractAsync reports true, and an indexing
            // failure is logged with the same message.
            hasExtracted = await _mediaInfoStore!.ExtractAsync(contentMedia);
        }
        catch (Exception ex)
        {
            MediaDataTextExtractionFailed(_logger!, ex, contentMedia.ContentLink);
            return;
        }

        try
        {
            if (hasExtracted)
            {
                await _eventIndexer!.IndexAfterTextExtractionAsync(contentMedia);
            }
        }
        catch (Exception ex)
        {
            MediaDataTextExtractionFailed(_logger!, ex, contentMedia.ContentLink);
        }
    }

    /// <summary>
    /// Source-generated logging method that writes a warning with the content reference and the
    /// exception.
    /// </summary>
    [LoggerMessage(
        EventId = 649567540,
        Level = LogLevel.Warning,
        Message = "An exception occurred while extracting text from media data '{ContentLink}', media data might be missing.")]
    public static partial void MediaDataTextExtractionFailed(
        ILogger<MediaDataTextExtractionInitialization> logger,
        Exception ex,
        ContentReference contentLink);
}
