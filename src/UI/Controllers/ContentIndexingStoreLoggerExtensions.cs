/*
 * Source-generated warning log written when the sync-status query to the service fails, carrying
 * the caught exception.
 */
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.UI.Controllers;

namespace Dalnonix.Graph.Cms.UI.Controllers;

internal static partial class ContentIndexingStoreLoggerExtensions
{
    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to query the sync status from Dalnonix Graph.")]
    public static partial void QuerySyncStatusFailed(this ILogger<ContentIndexingStore> logger, Exception exception);
}
