using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models.Experiences;

/// <summary>
/// Add to your serializer options to make <see cref="LayoutNode"/> serialize into different types depending on the composition node.
/// </summary>
internal class LayoutNodeConverter : JsonConverter<LayoutNode>
{
    /// <inheritdoc/>
    public override LayoutNode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => throw new NotSupportedException();

    /// <inheritdoc/>
    public override void Write(Utf8JsonWriter writer, LayoutNode value, JsonSerializerOptions options) => JsonSerializer.Serialize(writer, value, value.GetType(), options);
}
