/*
 * Turns rich text into a searchable or plain rich text model after replacing each link fragment
 * with a public URL. Fragments are walked in order into a parallel array. Link fragments are
 * resolved through PublicUrlResolver, cached per HTML-decoded key, and made absolute when they
 * point into another application than the content's own. When any text fragment mentions a content
 * link marker, link values reported by StructuredJsonWriter are resolved into the same URL map.
 */
using System.Buffers;
using EPiServer;
using EPiServer.Applications;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using EPiServer.Web;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Models.RichText;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Mapping;

/// <summary>
/// Maps property values of type <see cref="PropertyXhtmlString"/> to rich text models.
/// </summary>
internal class XhtmlStringMapper : PropertyMapper<PropertyXhtmlString, IRichTextModel>, ISystemPropertyMapper
{
    // Marker of a content link ("/link/{guid}") in rendered text, matched ignoring case.
    private static readonly SearchValues<string> ContentLinkMarkers =
        SearchValues.Create(["/link/"], StringComparison.OrdinalIgnoreCase);

    private readonly StructuredJsonWriter _structuredJsonWriter;
    private readonly PublicUrlResolver _publicUrlResolver;
    private readonly IPermanentLinkMapper _permanentLinkMapper;
    private readonly IApplicationResolver _applicationResolver;
    /// <summary>
    /// Holds the writer, the configured maximum nesting depth and the logger. Every model this
    /// instance creates receives this same object.
    /// </summary>
    private readonly StructuredJsonSettings _jsonSettings;

    public XhtmlStringMapper(
        StructuredJsonWriter structuredJsonWriter,
        PublicUrlResolver publicUrlResolver,
        IPermanentLinkMapper permanentLinkMapper,
        IApplicationResolver applicationResolver,
        IOptions<GraphCmsOptions> options,
        ILogger<XhtmlStringMapper> logger)
    {
        _structuredJsonWriter = structuredJsonWriter;
        _publicUrlResolver = publicUrlResolver;
        _permanentLinkMapper = permanentLinkMapper;
        _applicationResolver = applicationResolver;
        // The options value is read once here, so the depth limit stays fixed for the life of this
        // mapper.
        _jsonSettings = new StructuredJsonSettings(structuredJsonWriter, options.Value.MaxRichTextNestingDepth, logger);
    }

    /// <inheritdoc />
    public override async Task<IRichTextModel?> MapToModelAsync(PropertyXhtmlString propertyData,
        PropertyMappingContext mappingContext,
        CancellationToken cancellationToken)
    {
        if (propertyData.Value is XhtmlString propValue)
        {
            return await MapToModelAsync(propValue, mappingContext.CurrentContent, mappingContext.Language!, mappingContext.CurrentProperty.IndexingType, cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// Resolves the <paramref name="richText"/> (permanent) links in respect to the <paramref name="content"/>
    /// application host and maps the given <see cref="XhtmlString"/> to their public counterparts.
    /// </summary>
    /// <param name="richText">The <see cref="XhtmlString"/> containing rich text.</param>
    /// <param name="content">The content the rich text belongs to.</param>
    /// <param name="language">The indexing language the rich text is resolved against.</param>
    /// <param name="indexingType">The indexing type of the rich text property.</param>
    /// <param name="cancellationToken">A token used to cancel the mapping.</param>
    /// <returns>An <see cref="IRichTextModel"/>.</returns>
    public async Task<IRichTextModel> MapToModelAsync(XhtmlString richText, IContent content, string language, IndexingType indexingType, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(richText.Fragments.GetStaticFragments(), content, language, cancellationToken);

        // Only IndexingType.Searchable selects the searchable model. Every other indexing type
        // gets RichTextModel, and both are built from the same resolved text.
        return indexingType == IndexingType.Searchable
            ? new SearchableRichTextModel(resolved, _jsonSettings, content.ContentLink, content.ContentGuid)
            : new RichTextModel(resolved, _jsonSettings, content.ContentLink, content.ContentGuid);
    }

    private async Task<ResolvedRichText> ResolveAsync(StringFragmentCollection fragments, IContent content, string language, CancellationToken cancellationToken)
    {
        // Slot i always holds the result for fragment i, so the original fragment order is kept.
        var resolved = new ResolvedFragment[fragments.Count];
        // resolvedUrls keeps the resolver's full result per key and goes into the result.
        // publicUrls keeps the final string, so a link repeated in the text costs one resolver
        // call and one conversion.
        var resolvedUrls = new Dictionary<string, IndexedContentUrl>(StringComparer.Ordinal);
        var publicUrls = new Dictionary<string, string>(StringComparer.Ordinal);
        Application? contentApplication = null;
        // Records whether host resolution has already run, because contentApplication alone cannot
        // tell an unresolved host from one that resolved to null.
        var hostResolved = false;
        var hasContentLinkMarker = false;

        for (var index = 0; index < fragments.Count; index++)
        {
            if (fragments[index] is StaticFragment staticFragment)
            {
                resolved[index] = new ResolvedFragment(staticFragment, null, null);
                hasContentLinkMarker |= MayContainContentLink(staticFragment.GetViewFormat());
                continue;
            }

            var urlFragment = fragments[index] as UrlFragment;
            if (urlFragment == null)
            {
                // Fragments that are neither static nor links keep their rendered text, with null
                // turned into an empty string.
                var rawText = fragments[index].GetViewFormat() ?? string.Empty;
                resolved[index] = new ResolvedFragment(fragments[index], null, ViewFormat: rawText);
                hasContentLinkMarker |= MayContainContentLink(rawText);
                continue;
            }

            // The lookup key is the HTML-decoded view format of the URL fragment.
            var key = System.Net.WebUtility.HtmlDecode(urlFragment.GetViewFormat());
            if (!publicUrls.TryGetValue(key, out var sanitizedUrl))
            {
                // The content's application is resolved once and used to make relative URLs absolute.
                if (!hostResolved)
                {
                    (contentApplication, _) = await ResolveContentHost(content, cancellationToken);
                    // Set even when the lookup found nothing, so a failed resolution is not
                    // repeated for each later link.
                    hostResolved = true;
                }

                if (!resolvedUrls.TryGetValue(key, out var indexedUrls))
                {
                    // The resolver receives the fragment's own Url, while the cache key stays the
                    // decoded view text.
                    resolvedUrls[key] = indexedUrls = await _publicUrlResolver.ResolveAsync(urlFragment.Url, language, cancellationToken);
                }

                sanitizedUrl = ToPublicUrl(indexedUrls, contentApplication);
                publicUrls.Add(key, sanitizedUrl);
            }

            resolved[index] = new ResolvedFragment(urlFragment, sanitizedUrl, null);
        }

        var result = new ResolvedRichText(resolved, resolvedUrls);

        // Link values in the structured JSON are resolved as well when the text may contain a content link.
        if (hasContentLinkMarker)
        {
            // Each link value the writer reports from the reader is checked. Values already in the
            // map, or not shaped like a content link, are skipped.
            foreach (var linkValue in _structuredJsonWriter.GetLinkValues(result.CreateReader()))
            {
                if (resolvedUrls.ContainsKey(linkValue))
                {
                    continue;
                }

                if (!ResolvedRichText.MayBeContentLink(linkValue))
                {
                    continue;
                }

                // These values are used as keys exactly as found, without the HTML decoding
                // applied to fragment keys.
                resolvedUrls[linkValue] = await _publicUrlResolver.ResolveAsync(linkValue, language, cancellationToken);
            }
        }

        return result;
    }

    private static bool MayContainContentLink(string? html)
    {
        // Null input counts as empty and returns false. A match only needs the marker somewhere in
        // the text, in any letter case.
        return (html ?? string.Empty).AsSpan().ContainsAny(ContentLinkMarkers);
    }

    /// <summary>
    /// Starts from the resolver's default URL and adds scheme, host and port only under three
    /// conditions: that URL is relative, a target host and application are known, and the content's
    /// application is unknown or unequal under ApplicationComparer.NameOnly. A link within the same
    /// application therefore stays root-relative.
    /// </summary>
    private static string ToPublicUrl(IndexedContentUrl urls, Application? contentApplication)
    {
        var urlBuilder = new UrlBuilder(urls.Default);

        // UrlBuilder derived from a PropertyUrl is usually relative. Let's make the url absolute if host is specified.
        if (!urlBuilder.Uri.IsAbsoluteUri && urls.Host != null && urls.Application != null)
        {
            if (contentApplication is null || !contentApplication.Equals(urls.Application, ApplicationComparer.NameOnly))
            {
                //Setting an absolute url
                urlBuilder.Host = urls.Host.Url?.Host;
                // Any preferred scheme other than Https falls back to http.
                urlBuilder.Scheme = urls.Host.PreferredUrlScheme == UrlScheme.Https ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
                urlBuilder.Port = urls.Host.Url?.Port ?? -1;
            }
        }

        return urlBuilder;
    }

    /// <summary>
    /// Resolves the application host the <paramref name="currentContent"/> is published in.
    /// </summary>
    private async ValueTask<ApplicationHostResolution> ResolveContentHost(IContent currentContent, CancellationToken cancellationToken)
    {
        // Content with no permanent link mapping gives the empty result.
        var map = _permanentLinkMapper.Find(currentContent.ContentGuid);
        if (map is not null)
        {
            var application = await _applicationResolver.GetByContentAsync(map.ContentReference, true, cancellationToken);
            // Only routable applications carry hosts, so any other application also gives the
            // empty result.
            if (application is IRoutableApplication routableApplication)
            {
                var culture = System.Globalization.CultureInfo.GetCultureInfo(currentContent.Language());
                // Prefers the primary host for the content's culture, then the first host listed
                // for that culture, then any host at all. The result can still be null.
                var applicationHost = routableApplication.GetPrimaryHost(culture)
                    ?? routableApplication.GetHosts(culture, true).FirstOrDefault()
                    ?? routableApplication.Hosts.FirstOrDefault();

                return new ApplicationHostResolution(application, applicationHost);
            }
        }

        return ApplicationHostResolution.Empty;
    }
}
