/*
 * Layout node for sections and other containers, holding the mapped component and the ordered
 * child nodes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using static Dalnonix.Graph.Cms.ContentTypes.Models.CompositionSchemas;

namespace Dalnonix.Graph.Cms.Content.Models.Experiences;

internal class StructureNode : LayoutNode
{
    /// <summary>
    /// GraphQL Types
    /// </summary>
    [JsonPropertyName("__typename")]
    public virtual string TypeName { get; } = CompositionStructureNode.Name;

    [JsonPropertyName("component")]
    [JsonPropertyOrder(1)]
    public IndexedComponent Component { get; init; }

    /// <summary>
    /// Order 10 places the child list after the component and base fields in the output; the list
    /// defaults to empty.
    /// </summary>
    [JsonPropertyName("nodes")]
    [JsonPropertyOrder(10)]
    public IList<LayoutNode> Nodes { get; set; } = new List<LayoutNode>();
}
