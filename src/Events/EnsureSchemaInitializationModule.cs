/*
 * Runs once at CMS startup to make sure the search service has the base item schema before change
 * events are pushed to it. It returns early when no EventIndexer is registered, or when the
 * service already reports the base item type under "default". Otherwise it pauses the event
 * indexer and starts a full content-type index when the model scanner finishes synchronizing. On
 * InitComplete it waits for that index or a timer, whichever ends first, and then resumes the
 * indexer. Both handlers share the waitingTask local, so they depend on the scanner event firing
 * before InitComplete.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Core;

using EPiServer.DataAbstraction.RuntimeModel;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;


namespace Dalnonix.Graph.Cms.Events;

/// <summary>
/// This class is responsible for:
/// - Ensure schema based on current models, if schema not there.
/// </summary>
[InitializableModule]
internal class EnsureSchemaInitializationModule : IInitializableModule
{
    /// <summary>
    /// Upper bound on how long the InitComplete handler blocks startup while waiting for the full
    /// content-type index.
    /// </summary>
    private readonly TimeSpan _fullSyncTimeout = TimeSpan.FromSeconds(60);

    private EventIndexer _eventIndexer;
    private IContentTypeModelScannerEvents _modelSyncEvents;
    private ILogger<EnsureSchemaInitializationModule> _logger;


    public void Initialize(InitializationEngine context)
    {
        // GetService rather than GetRequiredService, because a missing EventIndexer is an expected
        // state that the early return below handles.
        _eventIndexer = context.Services.GetService<EventIndexer>();
        _logger = context.Services.GetRequiredService<ILogger<EnsureSchemaInitializationModule>>();

        // If it is already turned off, ignore it.
        if (_eventIndexer == null)
        {
            return;
        }

        // Starts as a completed task, so if SynchronizationCompleted has not fired by
        // InitComplete, WaitAny returns index 0 at once instead of waiting for the timeout.
        var waitingTask = Task.CompletedTask;

        // If schema is already initialized, no need to execute.
        var graphClient = context.Services.GetRequiredService<IContentGraphClient>();

        // Called synchronously because Initialize is not async; a true result means the base
        // schema already exists, so neither handler below is attached.
        var contentTypeIsInitialized = graphClient.CheckContentTypeExistsAsync(GlobalContractKeys.Item.TypeName, "default")
            .GetAwaiter()
            .GetResult();

        if (contentTypeIsInitialized == true)
        {
            return;
        }

        // Disable Webhook
        _eventIndexer.SetWaitForModelSync(true);

        // Full sync for "Item" content types/properties
        var contentTypeIndexer = context.Services.GetRequiredService<IContentTypeIndexer>();

        // Wait for definitions to be synced
        _modelSyncEvents = context.Services.GetRequiredService<IContentTypeModelScannerEvents>();
        // The lambda assigns the captured waitingTask, replacing the task that the InitComplete
        // handler waits on; a run that starts after InitComplete has already been checked is not
        // waited for.
        _modelSyncEvents.SynchronizationCompleted += (s, a) =>
        {
            // Full sync for all "Item" content types/properties
            waitingTask = contentTypeIndexer.IndexFullAsync();
        };

        context.InitComplete += (sender, args) =>
        {
            // Wait for full sync of "Item" content types/properties
            // When schema sync still not completed after _fullSyncTimeout, ignore the task and allow to proceed.
            // It is ok to ignore it, as since sync will take longer it may not even make it.


            var taskList = new List<Task>
                    {
                        waitingTask,
                        Task.Delay(_fullSyncTimeout),
                    };

            // WaitAny returns the index of the first task to finish: 0 means the full index ended,
            // whether it succeeded or failed, and 1 means the delay won, which is only logged.
            // Startup continues in both cases.
            if (Task.WaitAny([.. taskList]) == 1)
            {
                _logger.LogContentTypeSyncTimeout((int)_fullSyncTimeout.TotalSeconds);
            }

            // Enable webhook
            _eventIndexer.SetWaitForModelSync(false);
        };
    }
    public void Uninitialize(InitializationEngine context)
    {
    }
}

internal static partial class EnsureSchemaInitializationExtensions
{
    /// <summary>
    /// Source-generated Error-level log entry written when the delay finishes before the full
    /// content-type index.
    /// </summary>
    [LoggerMessage(
        EventId = 67607496,
        Level = LogLevel.Error,
        Message = "Content type full sync did not complete within {timeInSec} seconds during schema initialization.")]
    public static partial void LogContentTypeSyncTimeout(this ILogger<EnsureSchemaInitializationModule> logger, int timeInSec);
}
