/*
 * Chooses which content references a sync should send, and wraps the repository's version listing
 * with status and language filters. GetContentVersions is the entry point: in draft-sync mode it
 * lists every version whose status the mode supports, and otherwise it returns the given link
 * alone. The overloads funnel into two listing paths, one by a single language branch and one by a
 * set of cultures. Each path applies its status test after the repository returns all versions.
 * All results are deferred LINQ queries, so the repository is called when a sequence is
 * enumerated, and again on each enumeration.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Configuration;

namespace Dalnonix.Graph.Cms.Extensions;

internal static class IContentVersionRepositoryExtension
{
	/// <summary>
	/// Gets a list of content version, based on the provided contentLink and <see cref="ContentVersionSyncMode"/>.
	/// </summary>
	/// <param name="contentVersionRepository">The repository to get content versions from.</param>
	/// <param name="contentLink">The content link to filter and get content version from.</param>
	/// <param name="contentVersionSyncMode">The sync mode that determines how content versions are filtered and retrieved.</param>
	/// <param name="languageBranch">The language branch to filter content versions by. Optional.</param>
	/// <returns>An enumerable collection of <see cref="ContentReference"/> that match the specified content link and sync mode criteria.</returns>
	public static IEnumerable<ContentReference> GetContentVersions(this IContentVersionRepository contentVersionRepository, ContentReference contentLink, ContentVersionSyncMode contentVersionSyncMode, string? languageBranch = null)
	{
		if (contentVersionSyncMode.IsSyncDraft())
		{
			// Each returned reference comes from ContentVersion.ContentLink, so it points at one
			// specific version; with no language branch, the repository overload without a
			// language is used.
			return languageBranch is not null ? contentVersionRepository.List(contentLink, contentVersionSyncMode, languageBranch).Select(m => m.ContentLink) : contentVersionRepository.List(contentLink, contentVersionSyncMode).Select(m => m.ContentLink);
		}


		if (ContentReference.IsNullOrEmpty(contentLink))
		{
			return [];
		}


		// Outside draft mode the caller's reference passes through unchanged as a single item, so
		// which version it points to is left to whoever loads it.
		return [contentLink];
	}


	/// <summary>
	/// Retrieves the published content versions for a given content link.
	/// </summary>
	/// <param name="contentVersionRepository">The content version repository.</param>
	/// <param name="contentLink">The content reference to retrieve published content versions for.</param>
	/// <param name="languageBranch">The language branch for which to retrieve the published content versions. This parameter is optional.</param>
	/// <returns>An enumerable collection of content references representing the published content versions.</returns>
	public static IEnumerable<ContentReference> GetPublishedContentVersions(this IContentVersionRepository contentVersionRepository, ContentReference contentLink, string? languageBranch = null)
	{
		// Goes through the private VersionStatus overload, which keeps only versions whose status
		// equals Published.
		return contentVersionRepository.List(new[] { contentLink }, VersionStatus.Published, languageBranch).Select(m => m.ContentLink);
	}


	public static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, ContentReference contentLink, ContentVersionSyncMode mode, string? languageBranch = null)
	{
		return contentVersionRepository.List(new[] { contentLink }, mode, languageBranch);
	}


	public static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, ContentReference contentLink, VersionStatus versionStatus, string? languageBranch = null)
	{
		return contentVersionRepository.List(new[] { contentLink }, versionStatus, languageBranch);
	}


	public static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, IEnumerable<ContentReference> contentLinks, ContentVersionSyncMode mode, string? languageBranch = null)
	{
		// Status filtering is left to the mode's IsStatusSupported and is applied to each version
		// after listing.
		return contentVersionRepository.List(contentLinks, v => mode.IsStatusSupported(v.Status), languageBranch);
	}


	public static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, IEnumerable<ContentReference> contentLinks, Func<ContentVersion, bool> versionFilter, IEnumerable<CultureInfo> languageBranches)
	{
		// Flattens the per-link results into one sequence, kept in the order of contentLinks.
		return contentLinks.SelectMany(contentLink => contentVersionRepository.List(contentLink, versionFilter, languageBranches));
	}


	public static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, ContentReference contentLink, Func<ContentVersion, bool> versionFilter, IEnumerable<CultureInfo> languageBranches)
	{
		// Requests rows from 0 to int.MaxValue so that a single call returns every version; the
		// total-count out value is discarded.
		return contentVersionRepository.List(new VersionFilter
		{
			ContentLink = contentLink,
			Languages = languageBranches
		}, 0, int.MaxValue, out _).Where(versionFilter);
	}


	private static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, IEnumerable<ContentReference> contentLinks, VersionStatus versionStatus, string? languageBranch = null)
	{
		// Both branches end in the private Func overload; the split only decides whether a
		// language branch is passed on.
		return languageBranch is not null ? contentVersionRepository.List(contentLinks, v => v.Status == versionStatus, languageBranch) : contentVersionRepository.List(contentLinks, v => v.Status == versionStatus);
	}


	private static IEnumerable<ContentVersion> List(this IContentVersionRepository contentVersionRepository, IEnumerable<ContentReference> contentLinks, Func<ContentVersion, bool> versionFilter, string? languageBranch = null)
	{
		// Uses the repository's per-language List overload only when a branch is given, and the
		// overload without a language otherwise.
		return contentLinks.SelectMany(contentLink => languageBranch is not null ? contentVersionRepository.List(contentLink, languageBranch) : contentVersionRepository.List(contentLink)).Where(versionFilter);
	}
}
