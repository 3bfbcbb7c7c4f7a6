/*
 * Page-only metadata: whether the page shows in menus, null when unknown, under a fixed type name.
 */
namespace Dalnonix.Graph.Cms.Content.Models;

using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.Json;

internal sealed class PageMetadataProperties
{
    [JsonPropertyName("visibleInMenu")]
    public bool? VisibleInMenu { get; set; }

    [JsonPropertyName("__typename")]
    public string TypeName => "_PageMetadata";
}
