/*
 * Describes a long-running provisioning operation and its optional success result or failure
 * details, and supplies the shared JSON settings used to read and write it. Status arrives as a
 * snake_case string and is mapped to the enum by a private converter registered in those settings.
 * IsTerminal is derived from Status alone, so a poller can stop once it turns true regardless of
 * whether Result or Error is filled in.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Dalnonix.Graph.Cms.SmoothRebuild;

/// <summary>
/// Represents a long-running provisioning operation in Dalnonix Graph.
/// </summary>
internal sealed record ProvisioningOperation
{
    /// <summary>
    /// Gets the provisioning operation identifier.
    /// </summary>
    public string OperationId { get; init; }

    /// <summary>
    /// Gets the operation type.
    /// </summary>
    public string OperationType { get; init; }

    /// <summary>
    /// Gets the current operation status.
    /// </summary>
    public ProvisioningOperationStatus Status { get; init; }

    /// <summary>
    /// Gets the timestamp when the operation was created.
    /// </summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>
    /// Gets the timestamp when the operation was last updated.
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>
    /// Gets the timestamp when the operation completed.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>
    /// Gets the completion result for successful operations.
    /// </summary>
    public ProvisioningOperationResult Result { get; init; }

    /// <summary>
    /// Gets the failure details for failed operations.
    /// </summary>
    public ProvisioningOperationError Error { get; init; }

    /// <summary>
    /// Gets a value indicating whether the operation reached a terminal state.
    /// </summary>
    public bool IsTerminal =>
        Status is ProvisioningOperationStatus.Completed or ProvisioningOperationStatus.Failed
        or ProvisioningOperationStatus.Cancelled;
}

/// <summary>
/// Represents the completion result for a successful provisioning operation.
/// </summary>
internal sealed record ProvisioningOperationResult
{
    /// <summary>
    /// Gets a value indicating whether the asynchronous full rebuild completed successfully.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Gets the status code returned with the completion result.
    /// </summary>
    public int Status { get; init; }
}

/// <summary>
/// Represents the failure details for an unsuccessful provisioning operation.
/// </summary>
internal sealed record ProvisioningOperationError
{
    /// <summary>
    /// Gets the error message returned by the failed provisioning operation.
    /// </summary>
    public string Message { get; init; }

    /// <summary>
    /// Gets the error code returned by the failed provisioning operation.
    /// </summary>
    public string Code { get; init; }
}

/// <summary>
/// Holds one frozen options instance shared by every serialize and deserialize call for these
/// records.
/// </summary>
internal static class ProvisioningOperationJson
{
    /// <summary>
    /// Built once on first use of the class; callers must not try to add converters or change
    /// settings, because the instance is read-only.
    /// </summary>
    public static readonly JsonSerializerOptions Options = CreateOptions();

    /// <summary>
    /// Property names are written in camelCase but matched without regard to case on read, and null
    /// members such as an absent Error are left out of the output.
    /// </summary>
    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new ProvisioningOperationStatusConverter() }
        };
        // Freezing needs a type info resolver already set, which is why the default resolver is
        // assigned explicitly above; any later change to the options throws.
        options.MakeReadOnly();
        return options;
    }

    /// <summary>
    /// Maps status strings to enum values in both directions, replacing the default numeric enum
    /// handling.
    /// </summary>
    private sealed class ProvisioningOperationStatusConverter : JsonConverter<ProvisioningOperationStatus>
    {
        public override ProvisioningOperationStatus Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Matching is exact and case-sensitive, so "Completed" or any new status string falls
            // to Unknown instead of failing. A non-string token such as a number makes GetString
            // throw.
            return reader.GetString() switch
            {
                "pending" => ProvisioningOperationStatus.Pending,
                "in_progress" => ProvisioningOperationStatus.InProgress,
                "completed" => ProvisioningOperationStatus.Completed,
                "failed" => ProvisioningOperationStatus.Failed,
                "cancelled" or "canceled" => ProvisioningOperationStatus.Cancelled,
                _ => ProvisioningOperationStatus.Unknown
            };
        }

        /// <summary>
        /// Always writes one fixed lowercase spelling per value, so output can be read back by
        /// Read.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            ProvisioningOperationStatus value,
            JsonSerializerOptions options)
        {
            // Both cancel spellings read as Cancelled but only "cancelled" is written, so
            // "canceled" round-trips as "cancelled". Unknown and any other value become "unknown",
            // which reads back as Unknown.
            writer.WriteStringValue(value switch
            {
                ProvisioningOperationStatus.Pending => "pending",
                ProvisioningOperationStatus.InProgress => "in_progress",
                ProvisioningOperationStatus.Completed => "completed",
                ProvisioningOperationStatus.Failed => "failed",
                ProvisioningOperationStatus.Cancelled => "cancelled",
                _ => "unknown"
            });
        }
    }
}
