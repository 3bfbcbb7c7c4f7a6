/*
 * Writes VersionStatus as fixed labels that differ from the member names, such as CheckedOut as
 * Draft and DelayedPublish as Scheduled. Reading is not supported.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Json;

internal class PascalCaseVersionStatusConverter : JsonConverter<VersionStatus>
{
    /// <summary>
    /// Not in use.
    /// </summary>
    public override VersionStatus Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Write VersionStatus in pascal case.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        VersionStatus value,
        JsonSerializerOptions options)
    {
        // NotCreated writes an empty string. Any value not listed throws
        // ArgumentOutOfRangeException, which stops serialization of the whole document, so a new
        // status needs a mapping here.
        var statusString = value switch
        {
            VersionStatus.NotCreated => "",
            VersionStatus.Rejected => "Rejected",
            VersionStatus.CheckedOut => "Draft",
            VersionStatus.CheckedIn => "Ready",
            VersionStatus.Published => "Published",
            VersionStatus.PreviouslyPublished => "Previous",
            VersionStatus.DelayedPublish => "Scheduled",
            VersionStatus.AwaitingApproval => "InReview",
            _ => throw new ArgumentOutOfRangeException(nameof(value), $"Unsupported VersionStatus value: {value}")
        };
        writer.WriteStringValue(statusString);
    }
}
