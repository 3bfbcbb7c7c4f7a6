/*
 * Holds an indexed item's metadata for serialization: its key, searchable display name,
 * last-modified time and content type. The __typename value defaults to the fixed
 * GlobalContractKeys value.
 */
using System;
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Content.Models.GlobalContracts;

internal class ItemMetadata
{
    /// <summary>
    /// GraphQL Types
    /// </summary>
    [JsonPropertyName("__typename")]
    public string TypeName { get; init; } = GlobalContractKeys.Metadata.TypeName;

    /// <summary>
    /// Used to fetch previews of content
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; init; }

    /// <summary>
    /// The ___searchable suffix is part of the serialized field name, so renaming it changes the
    /// JSON the index receives.
    /// </summary>
    [JsonPropertyName("displayName___searchable")]
    public string DisplayName { get; init; }
    
    [JsonPropertyName("lastModified")]
    public DateTimeOffset LastModified { get; init; }
    
    /// <summary>
    /// Content type
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; }
}
