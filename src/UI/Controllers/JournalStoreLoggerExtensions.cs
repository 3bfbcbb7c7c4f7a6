/*
 * Source-generated logging method for JournalStore's failed job-result lookups, written at Error
 * level with job id, service status and message.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.UI.Controllers;

internal static partial class JournalStoreLoggerExtensions
{
    [LoggerMessage(Level = LogLevel.Error, Message = "Failed to look up indexing job result for jobId '{jobId}'. Journal service responded with status {status}: {message}")]
    public static partial void JobResultLookupFailed(this ILogger<JournalStore> logger, string jobId, int status, string message);
}
