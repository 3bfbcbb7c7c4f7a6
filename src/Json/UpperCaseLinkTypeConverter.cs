/*
 * Writes IndexedLinkType values as fixed upper-case strings looked up in a static table; reading
 * always throws.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Json;

/// <summary>
/// Converter that serializes <see cref="IndexedLinkType" />
/// </summary>
internal class UpperCaseLinkTypeConverter : JsonConverter<IndexedLinkType>
{
    /// <summary>
    /// Built once and only read afterwards; every enum value that can reach Write needs an entry
    /// here.
    /// </summary>
    private static readonly Dictionary<IndexedLinkType, string> LinkTypes = new()
    {
        { IndexedLinkType.Inactive, "INACTIVE" },
        { IndexedLinkType.Internal, "INTERNAL" },
        { IndexedLinkType.Hierarchical, "HIERARCHICAL" },
        { IndexedLinkType.Shortcut, "SHORTCUT" },
        { IndexedLinkType.External, "EXTERNAL" },
        { IndexedLinkType.Simple, "SIMPLE" },
        { IndexedLinkType.Graph, "GRAPH" },
    };

    public override IndexedLinkType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    public override void Write(Utf8JsonWriter writer, IndexedLinkType value, JsonSerializerOptions options)
    {
        // A value missing from LinkTypes, including an undefined number cast to the enum, makes
        // the indexer throw KeyNotFoundException.
        writer.WriteStringValue(LinkTypes[value]);
    }
}
