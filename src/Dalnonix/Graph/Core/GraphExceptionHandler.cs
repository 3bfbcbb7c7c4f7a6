/*
 * Outermost handler of the graph service's HTTP clients. When the resilience pipeline refuses a
 * request (open circuit, rate limit, timeout) it throws Polly's rejection; this handler turns it
 * into an HttpRequestException with a matching status code (503, 429, 504), so callers that
 * handle failed requests see a refusal the same way. ReasonOf tells the reason back.
 */
using System.Net;
using Polly;
using Polly.CircuitBreaker;
using Polly.RateLimiting;

namespace Dalnonix.Graph.Core;

internal sealed class GraphExceptionHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            return await base.SendAsync(request, cancellationToken);
        }
        catch (ExecutionRejectedException ex)
        {
            var reason = ReasonOf(ex)!.Value;
            var status = reason switch
            {
                GraphRejectionReason.CircuitOpen => HttpStatusCode.ServiceUnavailable,
                GraphRejectionReason.RateLimited => HttpStatusCode.TooManyRequests,
                _ => HttpStatusCode.GatewayTimeout
            };
            throw new HttpRequestException($"The request to {request.RequestUri} was refused by the resilience pipeline: {reason}.", ex, status);
        }
    }

    /// <summary>
    /// The rejection reason of an exception thrown by this handler (or of the rejection itself);
    /// null for any other exception.
    /// </summary>
    internal static GraphRejectionReason? ReasonOf(Exception? exception) => exception switch
    {
        HttpRequestException { InnerException: ExecutionRejectedException inner } => ReasonOf(inner),
        BrokenCircuitException => GraphRejectionReason.CircuitOpen,
        RateLimiterRejectedException => GraphRejectionReason.RateLimited,
        ExecutionRejectedException => GraphRejectionReason.Timeout,
        _ => null
    };
}
