/*
 * Decides whether the current editor may open the Graph portal. Requests are rejected when no
 * Graph instance id is configured or the identity was not authenticated with type "oid". Otherwise
 * the answer comes from a cache keyed by username or, on a miss, from a GET to the URL in the
 * user's instance_permissions claim, sent with the stored access token. A true outcome is cached
 * with a 15 minute absolute expiry; a false outcome is not cached.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using EPiServer.Framework.Cache;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Dalnonix.Graph.Core.Configuration;

namespace Dalnonix.Graph.Cms;

internal sealed class GraphPortalAvailabilityChecker : IGraphPortalAvailabilityChecker
{
    private readonly IOptions<GraphOptions> _graphOptions;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISynchronizedObjectInstanceCache _cache;
    private readonly ILogger<GraphPortalAvailabilityChecker> _logger;

    private const string CacheKeyPrefix = "GraphPortal:HasAccess:";
    private const string InstancePermissionsClaimType = "instance_permissions";
    private const string DalnonixIdentityAuthenticationType = "oid";

    public GraphPortalAvailabilityChecker(
        IOptions<GraphOptions> graphOptions,
        IHttpClientFactory httpClientFactory,
        ISynchronizedObjectInstanceCache cache,
        ILogger<GraphPortalAvailabilityChecker> logger)
    {
        _graphOptions = graphOptions;
        _httpClientFactory = httpClientFactory;
        _cache = cache;
        _logger = logger;
    }

    public async ValueTask<bool> IsAvailableAsync(
        HttpContext httpContext,
        CancellationToken cancellationToken = default)
    {
        var graphInstanceId = _graphOptions.Value.InstanceId;

        if (string.IsNullOrEmpty(graphInstanceId))
        {
            return false;
        }

        // The comparison is exact and case-sensitive; an anonymous identity has a null type and
        // fails it.
        if (httpContext.User.Identity?.AuthenticationType != DalnonixIdentityAuthenticationType)
        {
            return false;
        }

        return await HasGraphInstanceAccessAsync(httpContext, graphInstanceId, cancellationToken);
    }

    private async ValueTask<bool> HasGraphInstanceAccessAsync(
        HttpContext httpContext,
        string graphInstanceId,
        CancellationToken cancellationToken)
    {
        var username = httpContext.User.Identity?.Name ?? string.Empty;

        if (string.IsNullOrEmpty(username))
        {
            return false;
        }

        // The key holds only the username, so one cached answer serves every request for that
        // name.
        var cacheKey = CacheKeyPrefix + username;
        // A missing entry comes back as null, which fails the bool pattern and falls through to
        // the remote check.
        if (_cache.Get(cacheKey) is bool cachedResult)
        {
            return cachedResult;
        }

        var hasAccess = await CheckInstancePermissionsAsync(httpContext, graphInstanceId, cancellationToken);

        // With absolute expiry the entry lives at most 15 minutes; false results, including those
        // from failed requests, are not stored.
        if (hasAccess)
        {
            _cache.Insert(cacheKey, hasAccess, new CacheEvictionPolicy(TimeSpan.FromMinutes(15), CacheTimeoutType.Absolute));
        }

        return hasAccess;
    }

    private async Task<bool> CheckInstancePermissionsAsync(
        HttpContext httpContext,
        string graphInstanceId,
        CancellationToken cancellationToken)
    {
        var instancePermissionsClaim = httpContext.User.FindFirst(InstancePermissionsClaimType);

        if (instancePermissionsClaim is null)
        {
            return false;
        }

        // The claim value is the endpoint itself; a claim value P and instance id X give
        // P?instanceId=X&size=200.
        var url = $"{instancePermissionsClaim.Value}?instanceId={graphInstanceId}&size=200";

        // Reads the access token saved in the authentication properties of the default scheme;
        // without one no request is made.
        var accessToken = await httpContext.GetTokenAsync("access_token");

        if (string.IsNullOrEmpty(accessToken))
        {
            return false;
        }

        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await httpClient.SendAsync(request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.FetchInstancePermissionsFailed(response.StatusCode);

                return false;
            }

            var instancePermissionsResponse = await response.Content.ReadFromJsonAsync<InstancePermissionsResponse>(cancellationToken);

            // Access needs an item whose InstanceId equals the configured id, ignoring case; a
            // null body or null Items yields false.
            return instancePermissionsResponse?.Items?.Any(x => string.Equals(x.InstanceId, graphInstanceId, StringComparison.OrdinalIgnoreCase)) ?? false;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, is logged and becomes
            // false.
            _logger.CheckInstancePermissionsFailed(ex);

            return false;
        }
    }

    /// <summary>
    /// Only the items array is read; other fields in the response body are ignored.
    /// </summary>
    [DebuggerDisplay("Items = {DebuggerDisplay}")]
    private sealed class InstancePermissionsResponse
    {
        [JsonPropertyName("items")]
        public IEnumerable<InstancePermission> Items { get; set; }

        private string DebuggerDisplay => string.Join(", ", Items ?? []);
    }

    [DebuggerDisplay("InstanceId = {InstanceId}")]
    private sealed class InstancePermission
    {
        [JsonPropertyName(nameof(InstanceId))]
        public string InstanceId { get; set; } = "";
    }
}
