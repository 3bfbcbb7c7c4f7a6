/*
 * Reply to a streamed send, read from the "journalId" key.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Client.Models;

internal class StreamResponse
{
	[JsonPropertyName("journalId")]
	public string JournalId { get; set; } = string.Empty;
}
