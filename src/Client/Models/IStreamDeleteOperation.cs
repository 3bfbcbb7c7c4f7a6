/*
 * Fields written inside a "delete" object: _id, language_routing, _hardDeleted, version and
 * _snapshotTime; Version comes from the StreamOperation base.
 */
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.Json;

namespace Dalnonix.Graph.Cms.Client.Models;

internal interface IStreamDeleteOperation
{
    [JsonPropertyName("_id")]
    public string? Id { get; }

    [JsonPropertyName("language_routing")]
    public string? LanguageRouting { get; set; }

    [JsonPropertyName("_hardDeleted")]
    public bool? HardDeleted { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    /// <summary>
    /// Uses the same converter as the other operation shapes, so all of them write snapshot times
    /// alike.
    /// </summary>
    [JsonPropertyName("_snapshotTime")]
    [JsonConverter(typeof(SnapshotDateTimeOffsetConverter))]
    public DateTimeOffset? SnapshotTime { get; set; }
}
