/*
 * Translates CMS version states into the public states exposed by the query service and renders
 * those states as PascalCase names.
 */
using EPiServer.Core;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Extensions;

internal static class VersionStatusExtensions
{
    /// <summary>
    /// Any state not listed falls back to the zero value of PublicVersionStatus instead of
    /// throwing.
    /// </summary>
    public static PublicVersionStatus ToExternal(this VersionStatus versionStatus) => versionStatus switch
    {
        VersionStatus.CheckedOut => PublicVersionStatus.Draft,
        VersionStatus.CheckedIn => PublicVersionStatus.Ready,
        VersionStatus.Published => PublicVersionStatus.Published,
        VersionStatus.DelayedPublish => PublicVersionStatus.Scheduled,
        VersionStatus.AwaitingApproval => PublicVersionStatus.InReview,
        VersionStatus.Rejected => PublicVersionStatus.Rejected,
        VersionStatus.PreviouslyPublished => PublicVersionStatus.PreviouslyPublished,
        _ => default
    };

    /// <summary>
    /// The enum name is passed through ToPascalCase, so a name that already starts in uppercase
    /// comes back unchanged.
    /// </summary>
    public static string ToPascalCase(this PublicVersionStatus versionStatus) => versionStatus.ToString().ToPascalCase();
}
