/*
 * Caches, for each rich-text fragment, the public URL and view format resolved for it, so later
 * writes read stored strings instead of resolving the fragment again. Public HTML prefers the
 * public URL, then the cached view format, then the fragment's own view format.
 */
using EPiServer.Core.Html.StringParsing;
using EPiServer.HtmlParsing;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

/// <summary>
/// A <see cref="IStringFragment"/> paired with the cached result of its public URL and
/// view-format resolution, so later writes read the cache instead of resolving again.
/// </summary>
/// <remarks>
/// <see cref="PublicUrl"/> and <see cref="ViewFormat"/> may be <c>null</c>; the view format
/// then falls back to the fragment's own, and the public HTML to the view format.
/// </remarks>
internal readonly record struct ResolvedFragment(IStringFragment Fragment, string? PublicUrl, string? ViewFormat)
{
    public IStringFragment Fragment { get; init; } = Fragment;

    public string? PublicUrl { get; init; } = PublicUrl;

    public string? ViewFormat { get; init; } = ViewFormat;

    /// <summary>
    /// Never returns null. A fragment with no view format yields an empty string, so callers can
    /// take a span of the result directly.
    /// </summary>
    public string GetViewFormat() => ViewFormat ?? Fragment.GetViewFormat() ?? string.Empty;

    public string GetPublicHtml() => PublicUrl ?? GetViewFormat();
}
