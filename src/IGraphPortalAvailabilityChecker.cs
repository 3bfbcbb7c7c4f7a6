/*
 * Contract answering, for an HTTP request context, whether the portal is available.
 */
using Microsoft.AspNetCore.Http;

namespace Dalnonix.Graph.Cms;

internal interface IGraphPortalAvailabilityChecker
{
	ValueTask<bool> IsAvailableAsync(HttpContext httpContext, CancellationToken cancellationToken = default);
}
