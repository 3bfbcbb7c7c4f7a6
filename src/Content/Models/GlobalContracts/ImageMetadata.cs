using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Content.Models.GlobalContracts;

/// <summary>
/// Represents metadata of an image or use when resolving <see cref="ImageUrl"/> on a <see cref="ImageData"/>
/// </summary>
internal class ImageMetadata
{
    /// <summary>
    /// GraphQL Types
    /// </summary>
    [JsonPropertyName("__typename")]
    public string TypeName { get; init; } = GlobalContractKeys.ImageMetadata.TypeName;

    /// <summary>
    /// Used to render img width property
    /// </summary>
    [JsonPropertyName("width")]
    public int? Width { get; init; }

    /// <summary>
    /// Used to render img height property
    /// </summary>
    [JsonPropertyName("height")]
    public int? Height { get; init; }
}
