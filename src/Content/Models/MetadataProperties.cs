/*
 * Carries the metadata block of an indexed content instance. The constructor turns the guid into
 * the key and the version number into a string, using empty strings when either is absent, so both
 * always serialize as strings. The JSON type name is not stored; it is derived from the base type.
 * Extension data merges AdditionalProperties into the same object.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Serialization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using static Dalnonix.Graph.Cms.ContentTypes.Models.MetadataSchemas;

namespace Dalnonix.Graph.Cms.Content.Models;

[DebuggerDisplay("Name = {Key}_{Version}")]
internal class MetadataProperties
{
    /// <summary>
    /// Read only by TypeName to pick the media or instance type name.
    /// </summary>
    private readonly ContentTypeBase _baseType;

    public MetadataProperties(
        ContentTypeBase baseType,
        IEnumerable<string> contentType,
        Guid? contentGuid,
        int? version,
        string locale)
    {
        ArgumentNullException.ThrowIfNull(contentType);
        ArgumentNullException.ThrowIfNull(locale);

        _baseType = baseType;
        Locale = locale;
        // The N format gives 32 hex digits without hyphens, which is the form
        // IndexedContent.ContentGuid parses back; a null guid leaves an empty key.
        Key = contentGuid?.ToString("N") ?? string.Empty;
        Types = contentType;
        // Invariant culture keeps version 12 as "12" whatever the current culture; null becomes an
        // empty string.
        Version = version?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }

    [JsonPropertyName("key")]
    public string Key { get; init; }

    [JsonPropertyName("displayName___searchable")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("path")]
    public IEnumerable<string> Path { get; set; } = Enumerable.Empty<string>();

    [JsonPropertyName("locale")]
    public string Locale { get; init; }

    [JsonPropertyName("fallbackForLocale")]
    public string? FallbackForLocale { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; }

    [JsonPropertyName("__typename")]
    public virtual string TypeName
    {
        get
        {
            // Media, Video and Image all share the media type name; every other base type gets the
            // instance type name.
            if (_baseType == ContentTypeBase.Media || _baseType == ContentTypeBase.Video || _baseType == ContentTypeBase.Image)
            {
                return MediaMetadataKey.TypeName;
            }

            return InstanceMetadataKey.TypeName;
        }
    }

    [JsonPropertyName("types")]
    public IEnumerable<string> Types { get; init; }

    [JsonPropertyName("published")]
    public DateTimeOffset? Published { get; set; }

    [JsonPropertyName("expired")]
    public DateTimeOffset? Expired { get; set; }

    [JsonPropertyName("status")]
    public VersionStatus Status { get; set; }

    [JsonPropertyName("changeset")]
    public string? Changeset { get; set; }

    [JsonPropertyName("container")]
    public string? Container { get; set; }

    [JsonPropertyName("owner")]
    public string? Owner { get; set; }

    [JsonPropertyName("routeSegment")]
    public string? RouteSegment { get; set; }

    [JsonPropertyName("lastModifiedBy")]
    public string LastModifiedBy { get; set; } = string.Empty;

    [JsonPropertyName("lastModified")]
    public DateTimeOffset LastModified { get; set; }

    [JsonPropertyName("createdBy")]
    public string CreatedBy { get; set; } = string.Empty;

    [JsonPropertyName("created")]
    public DateTimeOffset Created { get; set; }

    [JsonPropertyName("sortOrder")]
    public int? SortOrder { get; set; }

    [JsonPropertyName("variation")]
    public string? Variation { get; set; }

    [JsonExtensionData]
    public IndexedContentProperties AdditionalProperties { get; set; } = [];
}
