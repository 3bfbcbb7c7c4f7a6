/*
 * Serializes a link to another content item: key and locale carry the $$String suffix in their
 * JSON names, item holds the graph reference, and Url starts as the shared IndexedContentUrl.Empty
 * object rather than null.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models;

internal class IndexedContentReference
{
    public static readonly IndexedContentReference Empty = new();

    [JsonPropertyName("__typename")]
    public string TypeName { get; set; } = "ContentReference";

    // $$ is a special symbol that will appear in the json serialization
    [JsonPropertyName("key$$String")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("locale$$String")]
    public string? Locale { get; set; }

    [JsonPropertyName("item")]
    public string? GraphReference { get; set; }

    [JsonPropertyName("url")]
    public IndexedContentUrl Url { get; set; } = IndexedContentUrl.Empty;
}
