/*
 * Hooks media text extraction into CMS content events. At startup it resolves its services and,
 * only when an EventIndexer is registered and ExtractTextFromMediaData is on, subscribes one
 * handler to the created, language-created and saved events. The handler checks the option again
 * on each event, does nothing while the indexer is importing, and runs BlobCachingMediaExtractor
 * for media content, marking the event's Items once extraction succeeds. Failures are logged as
 * warnings and do not stop the save.
 */
using System;
using System.Threading;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Events;
using Dalnonix.Graph.Cms.Media;

namespace Dalnonix.Graph.Cms;

[ModuleDependency(typeof(EPiServer.Initialization.CmsCoreInitialization))]
internal sealed partial class MediaExtractionInitialization : IInitializableModule
{
    private EventIndexer _eventIndexer;
    private BlobCachingMediaExtractor _blobCachingMediaExtractor;
    private IContentEvents _contentEvents;
    private IOptionsMonitor<ContentGraphCmsOptions> _cmsGraphOptions;
    private ILogger<MediaExtractionInitialization> _logger;
    private bool _eventsRegistered;
    private const string HasExtractedKey = "HasExtractedMediaContent";
    
    public void Initialize(InitializationEngine context)
    {
        _eventIndexer = context.Services.GetService<EventIndexer>();
        // Without an EventIndexer the module stays inert and _eventsRegistered stays false, so
        // Uninitialize also returns early.
        if (_eventIndexer is null)
        {
            return;
        }

        _blobCachingMediaExtractor = context.Services.GetRequiredService<BlobCachingMediaExtractor>();
        _contentEvents = context.Services.GetRequiredService<IContentEvents>();
        _cmsGraphOptions = context.Services.GetRequiredService<IOptionsMonitor<ContentGraphCmsOptions>>();
        _logger = context.Services.GetRequiredService<ILogger<MediaExtractionInitialization>>();

        // The option read here decides subscription only once: turning it on later does not
        // subscribe, while turning it off later is honoured by the check in the handler.
        if (!_cmsGraphOptions.CurrentValue.ExtractTextFromMediaData)
        {
            return;
        }

        _contentEvents.CreatedContent += ExtractMediaContent;
        _contentEvents.CreatedContentLanguage += ExtractMediaContent;
        _contentEvents.SavedContent += ExtractMediaContent;
        
        _eventsRegistered = true;
    }

    public void Uninitialize(InitializationEngine context)
    {
        // Guards against unsubscribing when Initialize returned before resolving _contentEvents.
        if (!_eventsRegistered)
        {
            return;
        }
        
        _contentEvents.CreatedContent -= ExtractMediaContent;
        _contentEvents.CreatedContentLanguage -= ExtractMediaContent;
        _contentEvents.SavedContent -= ExtractMediaContent;
    }

    private void ExtractMediaContent(object _, ContentEventArgs args)
    {
        if (!_cmsGraphOptions.CurrentValue.ExtractTextFromMediaData || _eventIndexer.IsImporting())
        {
            return;
        }
        // Only save-type args carrying media are handled, and the flag in args.Items stops a
        // second extraction when the same args reach this handler again.
        if (args is not SaveContentEventArgs 
            || args.Content is not IContentMedia contentMedia 
            || args.Items[HasExtractedKey] is true)
        {
            return;
        }

        try
        {
            // Event handlers are synchronous, so the call blocks until extraction finishes, with
            // no cancellation.
            _blobCachingMediaExtractor.ExtractAsync(contentMedia, CancellationToken.None).GetAwaiter().GetResult();
            args.Items[HasExtractedKey] = true;
        }
        catch (Exception ex)
        {
            // The exception is swallowed after logging, leaving the flag unset and letting the
            // content operation continue.
            LogExtractionError(_logger, ex, contentMedia.ContentLink);
        }
    }

    [LoggerMessage(
        Level = LogLevel.Warning, 
        Message = "An exception occurred while extracting content: {ContentLink}, media data might be missing.")]
    public static partial void LogExtractionError(ILogger<MediaExtractionInitialization> logger, Exception ex, ContentReference contentLink);
}
