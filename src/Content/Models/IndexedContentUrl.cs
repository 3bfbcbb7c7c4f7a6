/*
 * Groups the URL forms of a content item under $$String-suffixed JSON names. Application and Host
 * stay out of the JSON, and Host only feeds Base. ToSystemContentUrl wraps this same instance in a
 * view with plain names.
 */
using System.Text.Json.Serialization;
using EPiServer.Applications;
using EPiServer.Core;
using Dalnonix.Graph.Cms.Json;

namespace Dalnonix.Graph.Cms.Content.Models;

internal class IndexedContentUrl
{
    public static readonly IndexedContentUrl Empty = new();

    [JsonPropertyName("__typename")]
    public string TypeName { get; init; } = "ContentUrl";

    [JsonPropertyName("hierarchical$$String")]
    public string? Hierarchical { get; init; }

    [JsonPropertyName("internal$$String")]
    public PublicContentReference? Internal { get; set; }

    [JsonPropertyName("graph$$String")]
    public Uri? Graph { get; init; }

    [JsonIgnore]
    public Application? Application { get; init; }

    [JsonIgnore]
    public ApplicationHost? Host { get; init; }

    [JsonPropertyName("base$$String")]
    public string? Base => Host?.Url?.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);

    [JsonPropertyName("default$$String")]
    public string? Default { get; init; }

    [JsonPropertyName("type$$String")]
    [JsonConverter(typeof(UpperCaseLinkTypeConverter))]
    public IndexedLinkType Type { get; init; }

    public SystemContentUrl ToSystemContentUrl() => new(this);
}
