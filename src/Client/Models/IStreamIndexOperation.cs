/*
 * Fields written inside an "index" object: _id, language_routing, version and _snapshotTime
 * through its converter.
 */
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.Json;

namespace Dalnonix.Graph.Cms.Client.Models;

internal interface IStreamIndexOperation
{
    [JsonPropertyName("_id")]
    public string? Id { get; }

    /// <summary>
    /// Ignored, so the document body never appears inside this object.
    /// </summary>
    [JsonIgnore]
    public object? Source { get; }

	[JsonPropertyName("language_routing")]
	public string? LanguageRouting { get; set; }

	[JsonPropertyName("version")]
	public string? Version { get; set; }

	[JsonPropertyName("_snapshotTime")]
	[JsonConverter(typeof(SnapshotDateTimeOffsetConverter))]
	public DateTimeOffset? SnapshotTime { get; set; }
}
