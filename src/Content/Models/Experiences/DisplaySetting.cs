/*
 * Wraps one display-setting key and value with a fixed GraphQL type name for serialization.
 */
using System.Text.Json.Serialization;
using static Dalnonix.Graph.Cms.ContentTypes.Models.CompositionSchemas;

namespace Dalnonix.Graph.Cms.Content.Models.Experiences;

/// <summary>
/// DesplaySetting key value type to be consumed by the headless experience component
/// </summary>
internal class DisplaySetting(string key, string value)
{
    /// <summary>
    /// GraphQL Types
    /// </summary>
    [JsonPropertyName("__typename")]
    public string TypeName { get; } = CompositionDisplaySettingKey.TypeName;

    /// <summary>
    /// The $$String suffix is part of the serialized field name, as in LayoutNode, so keep it when
    /// editing.
    /// </summary>
    [JsonPropertyName("key$$String")]
    public string Key { get; } = key;

    [JsonPropertyName("value$$String")]
    public string Value { get; } = value;
}
