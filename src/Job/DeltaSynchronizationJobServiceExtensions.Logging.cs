/*
 * Declares the log calls that mark the delta indexing job's lifecycle: start and finish at
 * Information, cancellation at Warning, failure at Error. The logging source generator writes the
 * partial method bodies, and each call is an extension on the job service's typed logger.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.Job;

internal static partial class DeltaSynchronizationJobServiceExtensions
{
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Start delta content indexing.")]
    public static partial void StartSync(this ILogger<DeltaSynchronizationJobService> logger);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Finished delta content indexing.")]
    public static partial void SyncFinished(this ILogger<DeltaSynchronizationJobService> logger);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Delta content indexing was canceled.")]
    public static partial void SyncCanceled(this ILogger<DeltaSynchronizationJobService> logger);

    /// <summary>
    /// The exception is not part of the message text; it is attached to the log entry, so its stack
    /// trace is kept with the error.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "An error occured during delta content indexing.")]
    public static partial void SyncException(this ILogger<DeltaSynchronizationJobService> logger, Exception exception);
}
