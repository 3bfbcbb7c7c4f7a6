/*
 * Fields written inside a "delete_by_paths" object: _hardDeleted, version and _snapshotTime, the
 * last through a custom converter; Paths is never written.
 */
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.Json;

namespace Dalnonix.Graph.Cms.Client.Models;

internal interface IStreamDeleteByPathOperation
{
	[JsonPropertyName("_hardDeleted")]
	public bool? HardDeleted { get; set; }

	[JsonPropertyName("version")]
	public string? Version { get; set; }

	[JsonIgnore]
	public object? Paths { get; set; }

	[JsonPropertyName("_snapshotTime")]
	[JsonConverter(typeof(SnapshotDateTimeOffsetConverter))]
	public DateTimeOffset? SnapshotTime { get; set; }
}
