/*
 * Source-generated warning log methods for the portal availability checker: one records the HTTP
 * status code when fetching instance permissions fails, the other the exception thrown while
 * checking them.
 */
using System.Net;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms;

internal static partial class GraphPortalAvailabilityCheckerLoggerExtensions
{
    [LoggerMessage(
        Message = "Failed to fetch the instance permissions. The request returned the status code {StatusCode}.",
        Level = LogLevel.Warning)]
    public static partial void FetchInstancePermissionsFailed(
        this ILogger<GraphPortalAvailabilityChecker> logger,
        HttpStatusCode statusCode);

    [LoggerMessage(
        Message = "An exception occurred while checking the Graph instance permissions.",
        Level = LogLevel.Warning)]
    public static partial void CheckInstancePermissionsFailed(
        this ILogger<GraphPortalAvailabilityChecker> logger,
        Exception exception);
}
