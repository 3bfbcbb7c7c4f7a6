/*
 * Reads common metadata from any IContent by probing the optional CMS interfaces it may implement.
 * When an interface is missing it falls back to an empty string, null, MinValue or Published. Keys
 * and public references built here share one key format, and a path helper walks nested property
 * data.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using EPiServer.Core;
using EPiServer.Web.Routing;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Extensions;

internal static class IContentExtensions
{
    public static string Language(this IContent content) => (content as ILocale)?.Language.Name ?? string.Empty;

    public static DateTimeOffset? Published(this IContent content) => (content as IVersionable)?.StartPublish.ToTimeStamp();

    public static DateTimeOffset? Expired(this IContent content) => (content as IVersionable)?.StopPublish.ToTimeStamp();

    /// <summary>
    /// Content without change tracking reports MinValue instead of null, unlike Published and
    /// Expired.
    /// </summary>
    public static DateTimeOffset LastModified(this IContent content) => (content as IChangeTrackable)?.Saved.ToTimeStamp() ?? DateTimeOffset.MinValue;

    public static string LastModifiedBy(this IContent content) => content is IChangeTrackable changeTrackable ? changeTrackable.ChangedBy : string.Empty;

    public static DateTimeOffset Created(this IContent content) => (content as IChangeTrackable)?.Created.ToTimeStamp() ?? DateTimeOffset.MinValue;

    public static string CreatedBy(this IContent content) => content is IChangeTrackable changeTrackable ? changeTrackable.CreatedBy : string.Empty;

    /// <summary>
    /// Content that is not versionable is treated as published.
    /// </summary>
    public static VersionStatus Status(this IContent content) => (content as IVersionable)?.Status ?? VersionStatus.Published;

    public static string? Variation(this IContent content) => (content as IVersionable)?.Variation;

    public static string RouteSegment(this IContent content) => content is IRoutable routable ? routable.RouteSegment : string.Empty;

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    public static string Key(this IContent content) => content.ContentGuid.ToString("N");

    /// <summary>
    /// The version part is empty when ignoreVersion is set or WorkID is 0; for example, WorkID 57
    /// on English content gives the key, "en" and "57".
    /// </summary>
    public static PublicContentReference GetPublicReference(this IContent content, bool ignoreLocale = false, bool ignoreVersion = false)
        => new(content.Key(), ignoreLocale ? string.Empty : content.Language(), ignoreVersion || content.ContentLink.WorkID == 0 ? string.Empty : content.ContentLink.WorkID.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Walks a dotted path such as "Hero.Title". Each segment is looked up on the current data, and
    /// every segment except the last must hold IContentData so the walk can descend into it.
    /// </summary>
    public static bool TryGetComplexProperty(this IContent content, string propertyName, [NotNullWhen(true)] out PropertyData? value)
    {
        var current = (IContentData)content;
        value = null;
        var span = propertyName.AsSpan();

        while (!span.IsEmpty)
        {
            var dotIndex = span.IndexOf('.');
            var currentPropertyName = dotIndex < 0 ? span : span[..dotIndex];

            var lookup = current.Property.GetSpanLookup();

            if (!lookup.TryGetValue(currentPropertyName, out var property))
            {
                return false;
            }

            if (dotIndex < 0)
            {
                value = property;
                return true;
            }

            if (property.Value is IContentData childContent)
            {
                current = childContent;
                span = span[(dotIndex + 1)..];
            }
            else
            {
                return false;
            }
        }

        // Reached for an empty path, or for one that ends in a dot, because the remainder becomes
        // empty before a final segment is found.
        return false;
    }
}
