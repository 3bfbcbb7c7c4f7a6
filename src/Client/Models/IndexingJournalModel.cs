/*
 * Typed view of an indexing journal: overall time, an error flag and a status, then one item per
 * operation holding the outcome of an index, delete or delete-by-query step.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Client.Models;

internal sealed class IndexingJournalModel
{
    /// <summary>
    /// Not part of the JSON, so it stays null unless set in code.
    /// </summary>
    [JsonIgnore]
    public string? JournalId { get; set; }

    [JsonPropertyName("took")]
    public int Took { get; set; }

    [JsonPropertyName("errors")]
    public bool Errors { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to empty, so a journal without "items" still enumerates.
    /// </summary>
    [JsonPropertyName("items")]
    public IEnumerable<IndexingJournalItemModel> Items { get; set; } = [];
}

internal sealed class IndexingJournalItemModel
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("index")]
    public IndexOperationModel? Index { get; set; }

    [JsonPropertyName("delete")]
    public IndexOperationModel? Delete { get; set; }

    [JsonPropertyName("delete_by_query")]
    public DeleteByQueryModel? DeleteByQuery { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

internal sealed class IndexOperationModel
{
    /// <summary>
    /// The JSON keys are exactly as written: underscored lowercase here, PascalCase for Status,
    /// Result and Error.
    /// </summary>
    [JsonPropertyName("_index")]
    public string Index { get; set; } = string.Empty;

    [JsonPropertyName("_id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a missing status stays null rather than reading as 0.
    /// </summary>
    [JsonPropertyName("Status")]
    public int? Status { get; set; }

    [JsonPropertyName("Result")]
    public string? Result { get; set; }

    [JsonPropertyName("Error")]
    public IndexingErrorModel? Error { get; set; }
}

internal sealed class DeleteByQueryModel
{
    [JsonPropertyName("Status")]
    public int? Status { get; set; }

    /// <summary>
    /// Counts are long and nullable; absent fields stay null.
    /// </summary>
    [JsonPropertyName("Total")]
    public long? Total { get; set; }

    [JsonPropertyName("Updated")]
    public long? Updated { get; set; }

    [JsonPropertyName("Noops")]
    public long? Noops { get; set; }

    [JsonPropertyName("VersionConflicts")]
    public long? VersionConflicts { get; set; }

    [JsonPropertyName("TimedOut")]
    public bool? TimedOut { get; set; }

    /// <summary>
    /// Null when the key is absent, not an empty list.
    /// </summary>
    [JsonPropertyName("Failures")]
    public List<DeleteByQueryFailureModel>? Failures { get; set; }
}

internal sealed class DeleteByQueryFailureModel
{
    [JsonPropertyName("Status")]
    public int? Status { get; set; }
}

internal sealed class IndexingErrorModel
{
    /// <summary>
    /// Both default to empty strings when the keys are missing.
    /// </summary>
    [JsonPropertyName("Type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("Reason")]
    public string Reason { get; set; } = string.Empty;
}
