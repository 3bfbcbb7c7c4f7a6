/*
 * Serialization view over an IndexedContentUrl that writes its fields under lowercase JSON names
 * plus "__typename", while JsonIgnore keeps the wrapped object itself out of the output. Every
 * property reads through to the wrapped instance, so the JSON reflects its state at the moment of
 * serialization.
 */
using Dalnonix.Graph.Cms.Json;

using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models;

internal class IndexedContentUrlWithoutTypeInfo
{
    public IndexedContentUrlWithoutTypeInfo(IndexedContentUrl indexedContentUrl)
    {
        IndexedContentUrl = indexedContentUrl;
    }

    [JsonIgnore]
    public IndexedContentUrl IndexedContentUrl { get; }

    [JsonPropertyName("__typename")]
    public string TypeName => IndexedContentUrl.TypeName;

    [JsonPropertyName("hierarchical")]
    public string Hierarchical => IndexedContentUrl.Hierarchical;

    [JsonPropertyName("internal")]
    public PublicContentReference Internal => IndexedContentUrl.Internal;

    [JsonPropertyName("graph")]
    public Uri Graph => IndexedContentUrl.Graph;

    [JsonPropertyName("base")]
    public string Base => IndexedContentUrl.Base;

    [JsonPropertyName("default")]
    public string Default => IndexedContentUrl.Default;

    /// <summary>
    /// Written through UpperCaseLinkTypeConverter instead of the serializer's default enum
    /// handling.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(UpperCaseLinkTypeConverter))]
    public IndexedLinkType Type => IndexedContentUrl.Type;
}
