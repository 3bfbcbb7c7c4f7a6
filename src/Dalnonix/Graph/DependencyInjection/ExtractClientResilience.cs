/*
 * Sets the timeouts and circuit-breaker sampling window on the standard resilience options shared
 * by the outbound extraction HTTP clients.
 */
using System;
using Microsoft.Extensions.Http.Resilience;

namespace Dalnonix.Graph.DependencyInjection;

/// <summary>
/// Shared standard-resilience policy for the Graph Extract outbound HTTP clients, so the
/// timeout/circuit-breaker configuration is defined once.
/// </summary>
internal static class ExtractClientResilience
{
    /// <summary>
    /// Relaxes the standard-resilience timeouts the Extract APIs need.
    ///
    /// The per-attempt and total-request timeouts are set to 2 and 5 minutes, and the circuit breaker's
    /// <c>SamplingDuration</c> to 4 minutes — at least twice the attempt timeout, as the standard-resilience
    /// options validation requires.
    /// </summary>
    public static void Configure(HttpStandardResilienceOptions options)
    {
        options.AttemptTimeout.Timeout = TimeSpan.FromMinutes(2);
        options.CircuitBreaker.SamplingDuration = TimeSpan.FromMinutes(4);
        // At 5 minutes, the total leaves room for a second 2-minute attempt after the first one
        // times out.
        options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(5);
    }
}
