/*
 * Layout node for a leaf component. It adds a fixed GraphQL type name and the mapped component,
 * which is ordered after the zero-order fields.
 */
using System.Text.Json.Serialization;
using static Dalnonix.Graph.Cms.ContentTypes.Models.CompositionSchemas;

namespace Dalnonix.Graph.Cms.Content.Models.Experiences;

internal class ComponentNode : LayoutNode
{
    /// <summary>
    /// GraphQL Types
    /// </summary>
    [JsonPropertyName("__typename")]
    public string TypeName { get; } = CompositionComponentNodeKey.TypeName;

    [JsonPropertyName("component")]
    [JsonPropertyOrder(1)]
    public IndexedComponent Component { get; init; }
}
