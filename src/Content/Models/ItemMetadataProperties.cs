/*
 * Serializes metadata for an item: the display name under a searchable-suffixed key, its type
 * list, a type name the constructor sets from ItemMetadataKey, and extra entries that extension
 * data merges into the same JSON object.
 */
using System.Text.Json.Serialization;
using static Dalnonix.Graph.Cms.ContentTypes.Models.MetadataSchemas;

namespace Dalnonix.Graph.Cms.Content.Models;

internal class ItemMetadataProperties
{
    public ItemMetadataProperties(string displayName, IEnumerable<string> types)
    {
        this.DisplayName = displayName;
        this.Types = types;
        TypeName = ItemMetadataKey.TypeName;
    }

    [JsonPropertyName("displayName___searchable")]
    public string DisplayName { get; init; }

    [JsonPropertyName("types")]
    public IEnumerable<string> Types { get; init; }

    [JsonPropertyName("__typename")]
    public string? TypeName { get; set; }

    [JsonExtensionData]
    public IndexedContentProperties AdditionalProperties { get; set; } = [];
}
