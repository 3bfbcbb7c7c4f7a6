/*
 * Defines the media asset metadata object written to the index. Its __typename is fixed from the
 * shared contract keys, and its file size, MIME type and URL are nullable.
 */
using Dalnonix.Graph.Cms.ContentTypes.Models;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models.GlobalContracts;

/// <summary>
/// Graph metadata object for a media asset: <c>fileSize</c> (bytes), <c>mimeType</c> and
/// <c>url</c>.
/// </summary>
internal class AssetMetadata
{
    [JsonPropertyName("__typename")]
    public string TypeName { get; init; } = GlobalContractKeys.AssetMetadata.TypeName;

    [JsonPropertyName("fileSize")]
    public float? FileSize { get; init; }

    [JsonPropertyName("mimeType")]
    public string? MimeType { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }
}
