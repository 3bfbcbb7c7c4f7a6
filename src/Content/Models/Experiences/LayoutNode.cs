/*
 * Base for serialized layout nodes. Its converter serializes each node by its runtime type, so
 * ComponentNode and StructureNode fields are written even through a LayoutNode reference.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models.Experiences;

[JsonConverter(typeof(LayoutNodeConverter))]
internal abstract class LayoutNode
{
    [JsonPropertyName("displayName$$String")]
    public string DisplayName { get; set; }

    [JsonPropertyName("key$$String")]
    public string Key { get; set; }

    [JsonPropertyName("type$$String")]
    public string Type { get; set; }

    [JsonPropertyName("nodeType$$String")]
    public string NodeType { get; set; }

    /// <summary>
    /// Only StructureNode sets this, and only for sections and compositions; other nodes leave it
    /// null.
    /// </summary>
    [JsonPropertyName("layoutType$$String")]
    public string LayoutType { get; set; }

    [JsonPropertyName("displayTemplateKey$$String")]
    public string DisplayTemplateKey { get; set; }

    [JsonPropertyName("displaySettings")]
    public IEnumerable<DisplaySetting> DisplaySettings { get; set; }
}
