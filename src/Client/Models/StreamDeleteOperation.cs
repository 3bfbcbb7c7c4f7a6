/*
 * Deletes one document by Id and is written as a "delete" object through its interface.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Client.Models;

internal class StreamDeleteOperation : StreamOperation, IStreamDeleteOperation
{
	[JsonIgnore]
	public Id? Id { get; set; }

    public override bool IsValid()
    {
        // Valid only when Id is set.
        return !Guard.IsNullOrEmpty(Id);
    }

    [JsonPropertyName("delete")]
	public IStreamDeleteOperation Action => this;

	[JsonIgnore]
	string IStreamDeleteOperation.Id => Id?.ToString() ?? string.Empty;

	[JsonIgnore]
	public string? LanguageRouting { get; set; }

	[JsonIgnore]
	public bool? HardDeleted { get; set; }

	[JsonIgnore]
	public DateTimeOffset? SnapshotTime { get; set; }
}
