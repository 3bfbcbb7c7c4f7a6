/*
 * Declares source-generated log methods for the schema start-up checks: an error when the full
 * content type sync exceeds a time limit given in seconds, and an information entry naming the
 * global contracts that start a full sync.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms;

internal static partial class EnsureSchemaInitializationExtensions
{
    [LoggerMessage(Level = LogLevel.Error,
        Message = "Content type full sync did not complete within {timeInSec} seconds during schema initialization.")]
    public static partial void LogContentTypeSyncTimeout(this ILogger<EnsureSchemaInitializationModule> logger, int timeInSec);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "The Graph schema is missing the global contracts {contracts}, or properties on them. " +
                  "A full content type synchronization is started to update them.")]
    public static partial void LogOutdatedGlobalContracts(this ILogger<EnsureSchemaInitializationModule> logger, string[] contracts);
}
