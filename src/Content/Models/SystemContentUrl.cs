/*
 * Exposes an IndexedContentUrl under plain JSON names without the $$String suffix. Each property
 * reads the wrapped instance at serialization time, so a later change to its Internal value still
 * shows up here.
 */
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.Json;

namespace Dalnonix.Graph.Cms.Content.Models;

internal class SystemContentUrl
{
    public SystemContentUrl(IndexedContentUrl indexedContentUrl)
    {
        this.IndexedContentUrl = indexedContentUrl;
    }

    [JsonIgnore]
    public IndexedContentUrl IndexedContentUrl { get; }

    [JsonPropertyName("__typename")]
    public string TypeName => this.IndexedContentUrl.TypeName;

    [JsonPropertyName("hierarchical")]
    public string? Hierarchical => this.IndexedContentUrl.Hierarchical;

    [JsonPropertyName("internal")]
    public PublicContentReference? Internal => this.IndexedContentUrl.Internal;

    [JsonPropertyName("graph")]
    public Uri? Graph => this.IndexedContentUrl.Graph;

    /// <summary>
    /// Base is derived again from the wrapped Host on every read, not stored.
    /// </summary>
    [JsonPropertyName("base")]
    public string? Base => this.IndexedContentUrl.Base;

    [JsonPropertyName("default")]
    public string? Default => this.IndexedContentUrl.Default;

    [JsonPropertyName("type")]
    [JsonConverter(typeof(UpperCaseLinkTypeConverter))]
    public IndexedLinkType Type => this.IndexedContentUrl.Type;
}
