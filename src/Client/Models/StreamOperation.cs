/*
 * Shared base: Version for every operation, plus each subtype's validity check.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Client.Models;

internal abstract class StreamOperation
{
	[JsonIgnore]
	public string? Version { get; set; }

	public abstract bool IsValid();
}
