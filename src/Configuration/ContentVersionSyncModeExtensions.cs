/*
 * What each ContentVersionSyncMode means for version statuses: PublishedOnly syncs published
 * versions alone; DraftAndPublishedOnly adds the unpublished working versions (draft, ready, in
 * review, rejected); All adds scheduled and previously published versions as well.
 */
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Configuration;

internal static class ContentVersionSyncModeExtensions
{
    private static readonly VersionStatus[] PublishedOnly = [VersionStatus.Published];

    private static readonly VersionStatus[] DraftAndPublishedOnly =
        [VersionStatus.CheckedOut, VersionStatus.CheckedIn, VersionStatus.AwaitingApproval, VersionStatus.Rejected, VersionStatus.Published];

    private static readonly VersionStatus[] All =
        [.. DraftAndPublishedOnly, VersionStatus.DelayedPublish, VersionStatus.PreviouslyPublished];

    public static bool IsSyncDraft(this ContentVersionSyncMode mode)
        => mode is ContentVersionSyncMode.DraftAndPublishedOnly or ContentVersionSyncMode.All;

    public static VersionStatus[] ToStatuses(this ContentVersionSyncMode mode) => mode switch
    {
        ContentVersionSyncMode.DraftAndPublishedOnly => DraftAndPublishedOnly,
        ContentVersionSyncMode.All => All,
        _ => PublishedOnly
    };

    public static bool IsStatusSupported(this ContentVersionSyncMode mode, VersionStatus status)
        => mode.ToStatuses().Contains(status);
}
