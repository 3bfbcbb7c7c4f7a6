/*
 * Turns a rich-text property into a public model that holds two forms of the same fragment list.
 * The first is an HTML string in which link fragments become public URLs. The second is a
 * structured parse of the fragments' view-format text, where links are left as they are.
 * ToPublicAsync first finds the application that serves the current content, so that
 * MergeFragmentsToPublic makes a link absolute only when it targets another application. The
 * property's indexing type decides whether a searchable or a plain model comes back.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Applications;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Models.RichText;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Mapping
{
    internal class XhtmlStringIndexer : PropertyIndexer<PropertyXhtmlString, IRichTextModel>
    {
        private readonly StructuredHtmlParser _structuredHtmlParser;
        private readonly PublicUrlResolver _publicUrlResolver;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        private readonly IApplicationResolver _applicationResolver;

        /// <summary>
        /// Shared options for rich-text JSON: camel-case property names, relaxed escaping that
        /// writes characters such as &lt; and &gt; as they are, and indented output.
        /// </summary>
        internal static readonly JsonSerializerOptions RichTextJsonSerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = true
        };

        public XhtmlStringIndexer(StructuredHtmlParser structuredHtmlParser, PublicUrlResolver publicUrlResolver,
            IPermanentLinkMapper permanentLinkMapper, IApplicationResolver applicationResolver)
        {
            _structuredHtmlParser = structuredHtmlParser;
            _publicUrlResolver = publicUrlResolver;
            _permanentLinkMapper = permanentLinkMapper;
            _applicationResolver = applicationResolver;
        }

        public override async Task<IRichTextModel> ToPublicAsync(PropertyXhtmlString property,
            PropertyMappingContext mappingContext)
        {
            // A property whose value is null, or is not an XhtmlString, maps to null.
            if (property.Value is not XhtmlString xhtmlStringValue)
                return null;

            // This one fragment collection feeds both the HTML merge and the parser input, so the
            // two outputs describe the same content.
            var staticFragments = xhtmlStringValue.Fragments.GetStaticFragments();

            // Only the application is needed for comparing link targets; the resolved host is
            // discarded.
            var (app, _) = await ResolveContentHost(mappingContext.CurrentContent).ConfigureAwait(false);

            var html = await MergeFragmentsToPublic(staticFragments, app, mappingContext);

            // The parser receives the unresolved view-format text, not the HTML with public links
            // built above.
            var parsed = await _structuredHtmlParser.ParseAsync(
                    MergeFragmentsForParser(staticFragments),
                    mappingContext);

            // Only IndexingType.Searchable yields SearchableRichTextModel; every other indexing
            // type yields RichTextModel with the same Html and Json.
            return mappingContext.CurrentProperty.IndexingType == IndexingType.Searchable
                ? new SearchableRichTextModel { Html = html, Json = parsed }
                : new RichTextModel { Html = html, Json = parsed };
        }

        /// <summary>
        /// Joins every fragment's view format in order without resolving links; an empty collection
        /// gives an empty string.
        /// </summary>
        private string MergeFragmentsForParser(StringFragmentCollection fragments)
        {
            var builder = new StringBuilder();

            foreach (var fragment in fragments)
            {
                builder.Append(fragment.GetViewFormat());
            }

            return builder.ToString();
        }

        /// <summary>
        /// Link fragments are resolved and written from their default URL; every other fragment is
        /// written in its view format, in the original order.
        /// </summary>
        public async Task<string> MergeFragmentsToPublic(StringFragmentCollection stringFragments,
            Application contentApplication,
            PropertyMappingContext mappingContext)
        {
            var ret = new StringBuilder();
            foreach (var fragment in stringFragments)
            {
                if (fragment is UrlFragment url)
                {
                    var indexedUrl = await _publicUrlResolver.ResolveAsync(url.Url, mappingContext);
                    var urlBuilder = new UrlBuilder(indexedUrl.Default);

                    // Absolute URLs are kept unchanged, as are relative URLs whose resolution
                    // lacks a host or an application.
                    if (!urlBuilder.Uri.IsAbsoluteUri && indexedUrl.Host is not null && indexedUrl.Application is not null)
                    {
                        // A relative link stays relative when its target application has the same
                        // name as the content's application. When the content's application is
                        // unknown, every qualifying link is made absolute. For example, content in
                        // application A that links to a page in application B, whose host uses a
                        // secure connection, gets https plus B's host and port in front of the
                        // relative path.
                        if (contentApplication is null ||
                            !contentApplication.Equals(indexedUrl.Application, ApplicationComparer.NameOnly))
                        {
                            urlBuilder.Host = indexedUrl.Host.Url?.Host;
                            urlBuilder.Scheme = indexedUrl.Host.UseSecureConnection ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
                            // When the host has no Url, the host becomes null and the port is set
                            // to -1.
                            urlBuilder.Port = indexedUrl.Host.Url?.Port ?? -1;
                        }
                    }

                    ret.Append(urlBuilder);
                }
                else
                {
                    ret.Append(fragment.GetViewFormat());
                }
            }

            return ret.ToString();
        }

        /// <summary>
        /// Goes from the content GUID to its permanent link map and then to the application for
        /// that content reference. A result comes back only when both are found and the application
        /// is routable; otherwise Empty is returned.
        /// </summary>
        private async ValueTask<ApplicationHostResolution> ResolveContentHost(IContent currentContent)
        {
            var map = _permanentLinkMapper.Find(currentContent.ContentGuid);
            if (map is not null && await _applicationResolver
                    .GetByContentAsync(map.ContentReference, true)
                    .ConfigureAwait(false) is { } app && app is IRoutableApplication routableApplication)
            {
                var desiredCultureInfo = System.Globalization.CultureInfo.GetCultureInfo(currentContent.Language());

                // Host preference: the primary host for the content's culture, then the first host
                // for that culture, then the first host of any kind. The result is null if the
                // application has no hosts.
                var desiredHost =
                    routableApplication.GetPrimaryHost(desiredCultureInfo) ??
                    routableApplication.GetHosts(desiredCultureInfo, true).FirstOrDefault() ??
                    routableApplication.Hosts.FirstOrDefault();

                return new ApplicationHostResolution(app, desiredHost);
            }

            return ApplicationHostResolution.Empty;
        }
    }
}
