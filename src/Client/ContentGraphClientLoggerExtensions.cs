/*
 * Defines the structured log messages for the client that sends documents in batches, all as
 * partial extension methods on ILogger<SyncClient>. A caller logs a record's progress by id:
 * start, success or failure, then elapsed milliseconds at a level it picks. Batch sends log count,
 * byte size and timing. Failures log the caught exception at Error, and pipeline rejections at
 * Warning. The static import brings in the buffer-type and discard-reason enums used by the
 * memory-pool message.
 */
using System;
using System.Text.Json;

using Microsoft.Extensions.Logging;
using static Microsoft.IO.RecyclableMemoryStreamManager.Events;
using Dalnonix.Graph.Core;

namespace Dalnonix.Graph.Cms.Client;

/// <summary>
/// Provides strongly-typed logging methods for the <c>SyncClient</c>.
/// </summary>
/// <remarks>
/// The method bodies are intentionally empty: the logging source generator emits the
/// implementations at compile time.
/// </remarks>
internal static partial class ContentGraphClientLoggerExtensions
{
	// ---- Per-record serialization ------------------------------------------------

	[LoggerMessage(LogLevel.Debug, "Successfully indexed operation {id}.")]
	public static partial void SuccessfullyIndexed(this ILogger<SyncClient> logger, string id);

	/// <summary>
	/// Logged at Warning, one level above the Debug success message, so invalid records still show
	/// when Debug output is filtered out.
	/// </summary>
	[LoggerMessage(LogLevel.Warning, "Invalid operation {id}.")]
	public static partial void InvalidOperation(this ILogger<SyncClient> logger, string id);

	/// <summary>
	/// Begins a pair with SerializingComplete, which reports the same id together with the time
	/// taken.
	/// </summary>
	[LoggerMessage(LogLevel.Debug, "Start serializing operation {id}.")]
	public static partial void StartSerializing(this ILogger<SyncClient> logger, string id);

	/// <summary>
	/// The exception has no placeholder in the template. The generated logger attaches it to the
	/// entry as its exception rather than formatting it into the text.
	/// </summary>
	[LoggerMessage(LogLevel.Error, "Serialization of document {id} failed.")]
	public static partial void SerializingDocumentFailed(this ILogger<SyncClient> logger, Exception ex, string id);

	// Level is supplied at the call site, so it cannot be pinned in the attribute.
	[LoggerMessage(Message = "Serializing operation {id} took {elapsed}ms.")]
	public static partial void SerializingComplete(this ILogger<SyncClient> logger, LogLevel logLevel, string id, long elapsed);

	/// <summary>
	/// Pairs with SendingAndSerializingComplete, which closes the same id with elapsed time at a
	/// level the caller chooses.
	/// </summary>
	[LoggerMessage(LogLevel.Debug, "Start sending and serializing operation {id}.")]
	public static partial void StartSendingAndSerializing(this ILogger<SyncClient> logger, string id);

	// Level is supplied at the call site, so it cannot be pinned in the attribute.
	[LoggerMessage(Message = "Sending and serializing operation {id} took {elapsed}ms.")]
	public static partial void SendingAndSerializingComplete(this ILogger<SyncClient> logger, LogLevel logLevel, string id, long elapsed);

	/// <summary>
	/// The Type argument is stored as a structured value and rendered in the text through its
	/// ToString.
	/// </summary>
	[LoggerMessage(LogLevel.Warning, "Unsupported operation type {operationType}.")]
	public static partial void UnsupportedOperation(this ILogger<SyncClient> logger, Type operationType);

	// ---- Batch send --------------------------------------------------------------

	[LoggerMessage(LogLevel.Debug, "Sent a batch of {count} operations with a size of {size} bytes which took {elapsed}ms.")]
	public static partial void SentBatch(this ILogger<SyncClient> logger, int count, long size, long elapsed);

	// ---- Error / resiliency handling --------------------------------------------

	[LoggerMessage(LogLevel.Error, "HTTP request failed while sending operation(s).")]
	public static partial void RequestException(this ILogger<SyncClient> logger, Exception ex);

	/// <summary>
	/// Shares Error level and the exception-only shape with RequestException, so a timeout differs
	/// from other HTTP failures only by its message.
	/// </summary>
	[LoggerMessage(LogLevel.Error, "Request timeout while sending operation(s).")]
	public static partial void ServiceTimeout(this ILogger<SyncClient> logger, Exception ex);

	/// <summary>
	/// Covers a response that reported success but whose body could not be read, as opposed to a
	/// failed request.
	/// </summary>
	[LoggerMessage(LogLevel.Error, "Could not deserialize a successful response while sending operation(s).")]
	public static partial void InvalidResponseContent(this ILogger<SyncClient> logger, Exception ex);

	/// <summary>
	/// Logged at Warning, below the Error level of the other send failures, and carries the
	/// rejection reason and numeric status as separate fields.
	/// </summary>
	[LoggerMessage(LogLevel.Warning, "Request rejected by the resiliency pipeline while sending operation(s): {reason} (status {status}).")]
	public static partial void ResiliencyRejected(this ILogger<SyncClient> logger, Exception ex, GraphRejectionReason reason, int status);

	/// <summary>
	/// Catch-all for send failures that none of the more specific messages above cover.
	/// </summary>
	[LoggerMessage(LogLevel.Error, "Unexpected failure while sending operation(s).")]
	public static partial void UnexpectedFailure(this ILogger<SyncClient> logger, Exception ex);

	/// <summary>
	/// Logs a RecyclableMemoryStream buffer-discard diagnostic (raised when a pool stops reusing a buffer).
	/// </summary>
	[LoggerMessage(LogLevel.Warning, "RecyclableMemoryStream discarded a {bufferType} buffer: {reason}. Pool limits may need adjusting.")]
	public static partial void BufferDiscarded(this ILogger<SyncClient> logger, MemoryStreamBufferType bufferType, MemoryStreamDiscardReason reason);

	/// <summary>
	/// Logs that one of a document's properties pushed more content than the configured
	/// document size limit.
	/// </summary>
	[LoggerMessage(LogLevel.Warning, "Document {id} exceeds size limit: property '{propertyName}' pushed content to {bytesWritten} bytes (limit: {maxSize} bytes).")]
	public static partial void ContentTooLarge(this ILogger<SyncClient> logger, string id, string propertyName, long bytesWritten, int maxSize);
}
