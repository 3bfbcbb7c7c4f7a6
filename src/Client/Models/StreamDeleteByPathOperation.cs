/*
 * Delete-by-paths operation that serializes as a "delete_by_paths" object whose fields come from
 * the interface; it always counts as valid.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Client.Models;

internal class StreamDeleteByPathOperation : StreamOperation, IStreamDeleteByPathOperation
{
    public override bool IsValid()
    {
        return true;
    }

    [JsonPropertyName("delete_by_paths")]
    public IStreamDeleteByPathOperation Action => this;

    [JsonIgnore]
    public bool? HardDeleted { get; set; }

    /// <summary>
    /// Ignored here and in the interface, so Paths never reaches this JSON.
    /// </summary>
    [JsonIgnore]
    public object? Paths { get; set; }

    [JsonIgnore]
    public DateTimeOffset? SnapshotTime { get; set; }
}
