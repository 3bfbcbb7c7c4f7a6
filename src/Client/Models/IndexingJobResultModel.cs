/*
 * Indexing job result: an id, an optional time-to-live and per-journal statuses.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Client.Models;

internal class IndexingJobResultModel
{
    /// <summary>
    /// Omitted from JSON when null.
    /// </summary>
    [JsonPropertyName("ttl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Ttl { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    public IEnumerable<IndexingJobResultItem>? Details { get; set; }
}

internal class IndexingJobResultItem
{
    [JsonPropertyName("id")]
    public string JournalId
    {
        get => _journalId;
        // Removes every "stream/" and maps null to empty, so "stream/abc" is stored as "abc".
        set => _journalId = value?.Replace("stream/", "") ?? string.Empty;
    }

    private string _journalId = string.Empty;

    /// <summary>
    /// Defaults to Processing when the JSON omits a status.
    /// </summary>
    public IndexingJobStatus Status { get; set; } = IndexingJobStatus.Processing;
}
