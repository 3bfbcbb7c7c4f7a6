/*
 * Reduces the result Dalnonix Graph reports for one journal item to a single outcome. It checks the
 * index result, then the delete result, then the delete-by-query result, and an item carrying
 * several is judged by the first one found.
 */
using Dalnonix.Graph.Cms.Client.Models;

namespace Dalnonix.Graph.Cms.Job;

/// <summary>
/// Classifies journal items based on the index/delete outcome reported by Dalnonix Graph.
/// A failed index request returns an <see cref="IndexingJournalItemModel"/> with an <c>Index</c> that has a Status greater than or equal to 400.
/// A tombstone creation sets the delete operation result to "created".
/// </summary>
internal static class JournalItemClassifier
{
	private const int FirstErrorStatus = 400;
	private const int ConflictStatus = 409;

	public static JournalItemOutcome Classify(IndexingJournalItemModel item)
	{
		var index = item.Index;
		if (index is not null)
		{
			// An index result with no status counts as unchanged, so status 201 gives Indexed
			// while 400 or 503 gives Failed.
			return index.Status is not { } s
				? JournalItemOutcome.Unchanged
				: s >= FirstErrorStatus
					? JournalItemOutcome.Failed
					: JournalItemOutcome.Indexed;
		}

		var delete = item.Delete;
		if (delete is not null)
		{
			if (delete.Status is { } s && s >= FirstErrorStatus)
			{
				return JournalItemOutcome.Failed;
			}

			return string.Equals(delete.Result, "created", StringComparison.OrdinalIgnoreCase)
				? JournalItemOutcome.TombstoneCreated
				: JournalItemOutcome.Removed;
		}

		var deleteByQuery = item.DeleteByQuery;
		if (deleteByQuery is not null)
		{
			// Failures with status 409 are ignored, so failures of [409, 409] still give Removed
			// while one 500 gives Failed. A null failure entry has no status, differs from 409 and
			// counts as failed, and a null TimedOut counts as not timed out.
			bool failed = deleteByQuery.Status is { } status && status >= FirstErrorStatus
				|| deleteByQuery.TimedOut == true
				|| deleteByQuery.Failures?.Any(f => f?.Status != ConflictStatus) == true;

			return failed ? JournalItemOutcome.Failed : JournalItemOutcome.Removed;
		}

		return JournalItemOutcome.Unknown;
	}
}
