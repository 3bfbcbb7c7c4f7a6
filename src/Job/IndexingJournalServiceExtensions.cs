/*
 * Source-generated logging methods through which IndexingJournalService reports an indexing job:
 * when sending item statuses starts or fails, a summary of failing journals with their counts,
 * failures to fetch job status, journals left out of the job summary, and tombstones created for
 * deleted items. The LoggerMessage generator supplies each partial method's body and binds every
 * message placeholder to the parameter of the same name.
 */
namespace Dalnonix.Graph.Cms.Job;

internal static partial class IndexingJournalServiceExtensions
{
	[LoggerMessage(
		Message = "Start sending item statuses for processing for indexing job ID {jobId}.",
		Level = LogLevel.Information)]
	public static partial void StartSendingItemStatuses(this ILogger<IndexingJournalService> logger, string jobId);

	[LoggerMessage(
		Message = "Failed sending item status for processing. Job ID: {jobId}. Journals: {journals}. {result}",
		Level = LogLevel.Error)]
	public static partial void FailedSendingItemStatus(
		this ILogger<IndexingJournalService> logger,
		string jobId,
		string journals,
		string result);

	/// <summary>
	/// An enumerable argument is written into the message as its items joined by commas, so all
	/// failing journal IDs appear in one log entry.
	/// </summary>
	[LoggerMessage(
		Message = "There were some issues during content synchronization. Failing journals: {failingJournals}. Total journal count: {totalJournals}. Succeeded journal count: {succeededJournals}. Failed journal count: {failedJournals}. Queued journal count: {queuedJournals}.",
		Level = LogLevel.Error)]
	public static partial void FailingJournals(this ILogger<IndexingJournalService> logger,
		IEnumerable<string> failingJournals,
		int totalJournals,
		int succeededJournals,
		int failedJournals,
		int queuedJournals);

	/// <summary>
	/// Overloaded with the next method: this one reports a single failed attempt with its retry
	/// number, and the other reports a failure with its error text.
	/// </summary>
	[LoggerMessage(
		Message = "Failed to get the current status for indexing job ID {jobId} on retry {retry} of {numberOfRetries}.",
		Level = LogLevel.Error)]
	public static partial void GetStatusFailed(this ILogger<IndexingJournalService> logger, string jobId, int retry, int numberOfRetries);

	[LoggerMessage(
		Message = "Failed to get the current status for indexing job ID {jobId}. {message}",
		Level = LogLevel.Error)]
	public static partial void GetStatusFailed(this ILogger<IndexingJournalService> logger, string jobId, string message);

	[LoggerMessage(
		Message = "Failed to load journal {journalId}. The journal is skipped in the job summary. {message}",
		Level = LogLevel.Warning)]
	public static partial void FailedLoadingJournal(this ILogger<IndexingJournalService> logger, string journalId, string message);

	/// <summary>
	/// The Exception parameter has no placeholder, so the generator attaches it as the entry's
	/// exception and keeps its stack trace out of the message text.
	/// </summary>
	[LoggerMessage(
		Message = "Failed to read the items of journal {journalId}. The journal is skipped in the job summary.",
		Level = LogLevel.Warning)]
	public static partial void FailedReadingJournal(this ILogger<IndexingJournalService> logger, Exception exception, string journalId);

	[LoggerMessage(
		Message = "Graph created {count} tombstone records for deleted items that were not in Graph. Journal ID {journalId}.",
		Level = LogLevel.Warning)]
	public static partial void TombstonesCreated(this ILogger<IndexingJournalService> logger, int count, string journalId);

}
