/*
 * At startup, fetches the remote "default" schema and checks it for every required global
 * contract, doing nothing when no EventIndexer is registered. If any contract is missing, it
 * pauses event indexing and runs a full content-type index once model synchronization completes.
 * When initialization finishes, it waits up to 60 seconds for that indexing and then resumes event
 * indexing whether or not it finished.
 */
using EPiServer.DataAbstraction.RuntimeModel;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Events;

namespace Dalnonix.Graph.Cms;

[InitializableModule]
internal class EnsureSchemaInitializationModule : IInitializableModule
{
    private EventIndexer? _eventIndexer;
    private IContentTypeModelScannerEvents? _modelSyncEvents;
    private ILogger<EnsureSchemaInitializationModule> _logger = null!;
    private readonly TimeSpan _fullSyncTimeout = TimeSpan.FromSeconds(60);

    public void Initialize(InitializationEngine context)
    {
        _eventIndexer = context.Services.GetService<EventIndexer>();
        _logger = context.Services.GetRequiredService<ILogger<EnsureSchemaInitializationModule>>();

        if (_eventIndexer == null)
        {
            return;
        }

        // Both lambdas capture this variable; if synchronization never fires, it remains a
        // completed task and the InitComplete wait returns at once.
        var waitingTask = Task.CompletedTask;
        
        var client = context.Services.GetRequiredService<ISyncClient>();
        var contentGraphContentTypes = context.Services.GetRequiredService<GraphContentTypeDefinitions>();
        // Blocks startup until the schema arrives; any error the client throws propagates out of
        // Initialize.
        var schema = client.GetSchemaAsync("default", CancellationToken.None).GetAwaiter().GetResult();
        var missingRequiredContracts = contentGraphContentTypes.GlobalContractSchemas
            .Where(contract => !schema.Contains(contract)).Select(contract=>contract.Name).ToArray();

        if (missingRequiredContracts.Length != 0)
        {
            // An empty schema means nothing has been published yet, so missing contracts are
            // expected and no warning is logged.
            if (!schema.IsEmpty)
            {
                _logger.LogOutdatedGlobalContracts(missingRequiredContracts);
            }

            _eventIndexer.SetWaitForModelSync(true);

            var contentTypeIndexer = context.Services.GetRequiredService<IContentTypeIndexer>();
            _modelSyncEvents = context.Services.GetRequiredService<IContentTypeModelScannerEvents>();

            _modelSyncEvents!.SynchronizationCompleted += (s, a) =>
                waitingTask = contentTypeIndexer.IndexFullAsync(CancellationToken.None);

            context.InitComplete += (sender, args) =>
            {
                // WaitAny returns 1 when the delay finishes first; the indexing task is not
                // cancelled and keeps running after the timeout is logged.
                var resultIndex = Task.WaitAny(waitingTask, Task.Delay(_fullSyncTimeout));
                if (resultIndex == 1)
                {
                    _logger.LogContentTypeSyncTimeout((int)_fullSyncTimeout.TotalSeconds);
                }

                _eventIndexer.SetWaitForModelSync(false);
            };
        }
    }

    public void Uninitialize(InitializationEngine context)
    {
    }
}
