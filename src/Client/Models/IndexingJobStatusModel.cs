/*
 * Job status summary with journal counts; statuses travel as names through the string enum
 * converter.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Client.Models;

/// <summary>
/// Read and written as names such as "Done", so renaming a member changes the wire value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
internal enum IndexingJobStatus
{
    Done,
    Processing,
    Success,
    Error,
    Unknown
}

internal class IndexingJobStatusModel
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Unknown until set.
    /// </summary>
    public IndexingJobStatus Status { get; set; } = IndexingJobStatus.Unknown;
    public string? Error { get; set; }
    public int TotalJournalIds { get; set; }
    public int SucceededJournalIds { get; set; }
    public int FailedJournalIds { get; set; }
    public int QueuedJournalIds { get; set; }
    public IEnumerable<string> FailingJournals { get; set; } = [];
}
