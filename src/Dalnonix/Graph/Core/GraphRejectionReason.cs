/*
 * Why the HTTP resilience pipeline refused a request to the graph service before or instead of an
 * answer: an open circuit breaker, the rate limiter, or an attempt or total timeout.
 */
namespace Dalnonix.Graph.Core;

internal enum GraphRejectionReason
{
    CircuitOpen,
    RateLimited,
    Timeout
}
