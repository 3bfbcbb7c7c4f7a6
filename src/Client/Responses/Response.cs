/*
 * Base result of every client call, with a sent-item count, an error and a warning.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dalnonix.Graph.Cms.Client.Responses;

internal class Response
{
	public Result Result { get; set; }

	public int SentItemsCount { get; set; }

	public ResponseError? Error { get; set; }

	public string? WarningMessage { get; set; }

	public bool TryGetJournalId([NotNullWhen(true)] out string? journalId)
	{
		// Succeeds only for an Ok ValueResponse<StreamResponse> with a non-empty JournalId, and
		// returns it with "stream/" removed, so "stream/abc" gives "abc".
		if (this is ValueResponse<Models.StreamResponse> { Result: Result.Ok, Value.JournalId.Length: > 0 } response)
		{
			journalId = response.Value!.JournalId.Replace("stream/", string.Empty, StringComparison.Ordinal);
			return true;
		}
		journalId = null;
		return false;
	}
}
