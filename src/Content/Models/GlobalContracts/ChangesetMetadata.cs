/*
 * Defines the changeset metadata object written to the index. Its __typename is fixed from the
 * shared contract keys, and the changeset key and name, status and locale are nullable, each under
 * the JSON name its attribute gives.
 */
using Dalnonix.Graph.Cms.ContentTypes.Models;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models.GlobalContracts;

/// <summary>
/// Graph metadata object for changeset provenance (<c>changesetKey</c>,
/// <c>changesetName</c>), workflow <c>status</c> and <c>locale</c>.
/// </summary>
internal class ChangesetMetadata
{
    [JsonPropertyName("__typename")]
    public string TypeName { get; init; } = GlobalContractKeys.ChangesetMetadata.TypeName;

    [JsonPropertyName("changesetKey")]
    public string? ChangesetKey { get; init; }

    [JsonPropertyName("changesetName")]
    public string? ChangesetName { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("locale")]
    public string? Locale { get; init; }
}
