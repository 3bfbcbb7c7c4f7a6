/*
 * Answers the CMS shell's REST calls for one content item: pushing all its versions to the query
 * service, reporting whether the service holds the item's current state, and reporting each
 * version's stored size against warning and limit thresholds. Sync status comes from a GraphQL
 * query keyed by content GUID, version and status, whose lastModified value a custom converter
 * extracts and compares with the item's saved time. The size report reads the size tracker's
 * record and falls back to the sync status only when no record exists.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Shell.Services.Rest;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Content;
using Dalnonix.Graph.Cms.Extensions;
using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Cms.Logging;
using Dalnonix.Graph.Cms.Services.SizeEstimator;
using Dalnonix.Graph.Core.Client;

namespace Dalnonix.Graph.Cms.UI.Controllers;

[RestStore("contentindexing")]
internal sealed class ContentIndexingStore(
    IContentIndexer contentIndexer,
    IContentSizeTracker contentSizeTracker,
    IGraphClient graphClient,
    IContentLoader contentLoader,
    IContentReferenceResolver contentReferenceResolver,
    PrincipalAccessor principalAccessor,
    IOptions<GraphCmsOptions> options,
    ILogger<ContentIndexingStore> logger) : RestControllerBase
{
    /// <summary>
    /// Status strings sent to the client; GetContentSize can also return "unknown", which is not
    /// one of these.
    /// </summary>
    private const string Synced = "synced";
    private const string NotSynced = "notsynced";
    private const string Outdated = "outdated";

    /// <summary>
    /// Indexes every version the resolver returns for the version-less form of the link, so a
    /// request naming one version still pushes all of them; an empty link returns false and nothing
    /// is indexed.
    /// </summary>
    public async Task<RestResult> SynchronizeContent([FromBody] ContentReference contentLink, CancellationToken cancellationToken)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return Rest(false);
        }

        using var loggingScope = LoggingScopes.BeginContentIndexingStoreScope(logger);
        // The service scope is created with the principal accessor and stays open until the
        // indexing call finishes.
        using var scope = ServiceScopeCreator.CreateScope(principalAccessor);
        var versions = contentReferenceResolver.Versions(contentLink.ToReferenceWithoutVersion());
        var response = await contentIndexer.IndexAsync(versions, false, null, cancellationToken);
        return Rest(response);
    }

    public async Task<RestResult> GetContentSize([FromBody] ContentSizeRequest request,
        CancellationToken cancellationToken = default)
    {
        // A missing body or an empty link yields "unknown" without consulting the tracker.
        if (request == null || ContentReference.IsNullOrEmpty(request.ContentLink))
        {
            return Rest(new { status = "unknown" });
        }

        var record = contentSizeTracker.GetRecord(request.ContentLink);
        if (record == null)
        {
            // With no size record, the item is reported "notsynced" only when the query service
            // confirms it; "synced" and "outdated" both become "unknown".
            var syncStatus = await GetSyncStatusString(request.ContentLink, cancellationToken);
            return Rest(new { status = syncStatus == NotSynced ? NotSynced : "unknown" });
        }

        // The requested version leads the response; the other versions follow, largest first.
        var currentVersion = record.Versions
            .FirstOrDefault(v => v.ContentReference == request.ContentLink);

        // If no version equals the requested link, currentVersion is null and every version lands
        // in this list.
        var otherVersions = record.Versions
            .Where(v => v != currentVersion)
            .OrderByDescending(v => v.SizeInBytes);

        // The cooldown expiry is looked up only when the option is on; otherwise the response
        // carries null.
        DateTimeOffset? cooldownExpiry = options.Value.OversizedContentCooldownEnabled
            ? contentSizeTracker.GetCooldownExpiry(request.ContentLink)
            : null;

        var dangerThreshold = options.Value.RequestMaxSize;
        var warningThreshold = contentSizeTracker.WarningThreshold;

        // Example: with a warning threshold of 3,000,000 and a limit of 4,000,000 bytes, a
        // 3,500,000-byte version maps to 3.3 MB and "warning"; one at exactly 4,000,000 is already
        // "danger".
        VersionSizeDetail Map(VersionSizeEntry v)
        {
            var mb = Math.Round(v.SizeInBytes / (1024d * 1024d), 1);
            var status = v.SizeInBytes >= dangerThreshold ? "danger"
                : v.SizeInBytes >= warningThreshold ? "warning"
                : "ok";
            return new VersionSizeDetail(v.ContentReference.ToString(), v.Language, mb, status);
        }

        var response = new ContentSizeResponse(
            currentVersion != null ? Map(currentVersion) : null,
            otherVersions.Select(Map).ToArray(),
            cooldownExpiry);

        return Rest(response);
    }

    public async Task<RestResult> GetSyncStatus([FromBody] ContentReference contentLink,
        CancellationToken cancellationToken = default) =>
        Rest(await GetSyncStatusString(contentLink, cancellationToken));

    private async Task<string> GetSyncStatusString(ContentReference contentLink, CancellationToken cancellationToken)
    {
        // An empty link or content the loader cannot return counts as not synced, and no query is
        // sent.
        if (ContentReference.IsNullOrEmpty(contentLink) || !contentLoader.TryGet(contentLink, out IContent? content))
        {
            return NotSynced;
        }

        try
        {
            // The GUID is formatted as 32 hex digits without hyphens, and content that is not
            // versionable is looked up with the published status.
            var variables = new
            {
                id = content.ContentGuid.ToString("N"),
                version = contentLink.WorkID.ToString(CultureInfo.InvariantCulture),
                status = ((content as IVersionable)?.Status ?? VersionStatus.Published).ToExternal().ToString()
            };
            var result = await graphClient.QueryAsync<ContentLastModified>(GraphQlQuery, variables, null, true, cancellationToken);

            return GetSyncState(result, content as IChangeTrackable);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        {
            logger.QuerySyncStatusFailed(exception);
            return NotSynced;
        }
    }

    private static string GetSyncState(ContentLastModified result, IChangeTrackable? changeTrackable)
    {
        // No lastModified in the response means the service has no matching item.
        if (result.Value is not { } graphLastModifiedTime)
        {
            return NotSynced;
        }

        // If the content is not IChangeTrackable, we cannot determine if it is synced or not, so we return Synced.
        if (changeTrackable == null)
        {
            return Synced;
        }

        // The timestamps may deviate by a few milliseconds, which would otherwise make the content look outdated.
        // To mitigate this issue, we need to check if the timestamps are within 1 second of each other.
        var timeDifference = (graphLastModifiedTime.ToUniversalTime() - changeTrackable.Saved.ToUniversalTime()).Duration();
        // Duration makes the check symmetric: 10:29:43.878 in the service against 10:29:43.000
        // saved differs by 0.878 s and counts as synced, while a 1.2 s gap in either direction
        // reports outdated.
        var isSynced = timeDifference < TimeSpan.FromSeconds(1);
        return isSynced ? Synced : Outdated;
    }

    /// <summary>
    /// Body of GetContentSize; a null ContentLink is treated like an empty one.
    /// </summary>
    internal sealed class ContentSizeRequest
    {
        public ContentReference? ContentLink { get; set; }
        public string? Language { get; set; }
    }

    internal sealed record VersionSizeDetail(string ContentLink, string Language, double SizeMb, string Status);

    internal sealed record ContentSizeResponse(
        VersionSizeDetail? CurrentVersion,
        VersionSizeDetail[] OtherVersions,
        DateTimeOffset? CooldownExpiresAt);

    /// <summary>
    /// Matches the item by key, version and status across all locales and variations, newest first,
    /// and selects only lastModified.
    /// </summary>
    private static readonly string GraphQlQuery =
        """
        query GetContentProvider($id: String, $version: String, $status: String) {
           _Content(
             locale: ALL
             where: { _metadata: { key: { eq: $id }, version: { eq: $version }, status: { eq: $status } } }
             orderBy: { _metadata: { lastModified: DESC } }
             variation: { include: ALL }
           ) {
             item {
               _metadata {
               	lastModified
               }
             }
           }
         }
        """;

    /// <summary>
    /// Represents the last modified time of the content in Dalnonix Graph.
    /// </summary>
    [JsonConverter(typeof(ContentLastModifiedConverter))]
    private readonly record struct ContentLastModified(DateTime? Value);

    /// <summary>
    /// Custom converter to extract inner value from the GraphQL response,
    /// which is shaped as { "_Content": { "item": { "_metadata": { "lastModified": "2025-10-31T10:29:43.8781347Z" } } } }
    /// </summary>
    private sealed class ContentLastModifiedConverter : JsonConverter<ContentLastModified>
    {
        /// <summary>
        /// Called with the reader on the object's opening token; it walks every nested token until
        /// the matching close, so lastModified is found at whatever depth it sits.
        /// </summary>
        public override ContentLastModified Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            DateTime? result = null;

            var depth = reader.CurrentDepth;
            while (reader.Read())
            {
                // The closing brace at the starting depth ends this object; stopping here leaves
                // the reader on the token the serializer expects after a converter returns.
                if (reader.TokenType == JsonTokenType.EndObject && reader.CurrentDepth == depth)
                {
                    break;
                }

                if (reader.TokenType == JsonTokenType.PropertyName && reader.ValueTextEquals("lastModified"))
                {
                    reader.Read();
                    // A null or unparsable value leaves result null, which GetSyncState reports as
                    // not synced.
                    if (reader.TokenType != JsonTokenType.Null && reader.TryGetDateTime(out var value))
                    {
                        // A timestamp without an offset is marked UTC so that ToUniversalTime in
                        // GetSyncState does not shift it by the server's local offset.
                        result = value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value;
                    }
                }
            }

            return new ContentLastModified(result);
        }

        /// <summary>
        /// Only reading is supported; serializing this type throws.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ContentLastModified value, JsonSerializerOptions options)
            => throw new NotSupportedException();
    }
}
