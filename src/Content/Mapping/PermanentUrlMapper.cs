/*
 * Turns an internal permanent-link URL into an external reference built from the content GUID and
 * language. Any leftover path, other query parameters and the fragment are carried in a single
 * "extra" query parameter. TryMapToExternal also looks up the content reference for the GUID and
 * returns everything together in a MappedInternalPermanentLink.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using EPiServer.Core;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal record class MappedInternalPermanentLink(Guid ContentGuid, string ExternalUrl, ContentReference ContentLink, string Language);

internal class PermanentUrlMapper
{
    public const string ExtraParameterName = "extra";

    /// <summary>
    /// Relative internal URLs are resolved against this base so they can be parsed as absolute URIs
    /// and their query and fragment read. The base never appears in the output.
    /// </summary>
    private static readonly Uri BaseUri = new("cms://temp.internal");

    private readonly IPermanentLinkMapper _permanentLinkMapper;

    public PermanentUrlMapper(IPermanentLinkMapper permanentLinkMapper)
    {
        _permanentLinkMapper = permanentLinkMapper;
    }

    public bool TryMapToExternal(string internalUrl, [NotNullWhen(true)] out MappedInternalPermanentLink urlMapping)
    {
        urlMapping = null;

        // Only the part before the first '#' is passed to GetGuid, while the full URL, fragment
        // included, is still parsed below.
        var fragmentStart = internalUrl.IndexOf('#');
        var urlWithoutFragment = fragmentStart >= 0 ? internalUrl.Substring(0, fragmentStart) : internalUrl;
        var contentGuid = PermanentLinkUtility.GetGuid(urlWithoutFragment);

        // Fails, leaving urlMapping null, when no GUID is found or the URL cannot be parsed.
        if (contentGuid == Guid.Empty || !Uri.TryCreate(BaseUri, internalUrl, out var uri))
        {
            return false;
        }

        var parsedQuery = QueryHelpers.ParseQuery(uri.Query);
        parsedQuery.TryGetValue(RoutingConstants.LanguageQueryParameter, out var language);
        parsedQuery.TryGetValue(RoutingConstants.RemainingPathParameter, out var remainingPath);

        // Language and remaining path are removed so that only the other query parameters end up
        // in extra.
        parsedQuery.Remove(RoutingConstants.LanguageQueryParameter);
        parsedQuery.Remove(RoutingConstants.RemainingPathParameter);

        var externalUrl = new PublicContentReference(contentGuid.ToString("N"), language.ToString()).ToString();

        var internalLink = _permanentLinkMapper.Find(contentGuid);
        var extra = remainingPath.ToString();
        // For example, a remaining path "sub/page" with a leftover query "x=1" gives extra
        // "sub/page?x=1". A fragment "#top" is then appended unless extra already contains '#',
        // and the result is encoded as the extra parameter.
        if (parsedQuery.Count > 0)
        {
            extra = QueryHelpers.AddQueryString(extra, parsedQuery);
        }

        if (!string.IsNullOrEmpty(uri.Fragment) && !extra.Contains('#'))
        {
            extra += uri.Fragment;
        }

        if (!string.IsNullOrEmpty(extra))
        {
            externalUrl = QueryHelpers.AddQueryString(externalUrl, ExtraParameterName, extra);
        }

        // Language is null when the query has none, and the content reference is null when the
        // mapper finds no link for the GUID.
        urlMapping = new MappedInternalPermanentLink(contentGuid, externalUrl, internalLink?.ContentReference, language.Count > 0 ? language.ToString() : null);

        return true;
    }
}
