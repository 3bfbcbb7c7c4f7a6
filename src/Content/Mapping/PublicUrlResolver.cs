/*
 * Turns either a link string or a content reference into an IndexedContentUrl, which holds the
 * public default and hierarchical URLs, a public content reference, the search-hosted URL and the
 * owning application and host. A link string is first tried against the permanent URL mapper.
 * Mapped strings take the content route, and all others come back unchanged as External. The
 * content route loads the item and returns one of four result shapes: unresolved, search-hosted
 * asset, non-routable, or routable. A routable item gets its URL from the URL resolver, which is
 * then rewritten for shortcuts, external links and media hosts, and finally gains the extra query,
 * path and fragment parts of the original link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Applications;
using EPiServer.Core;
using EPiServer.Core.Routing.Pipeline;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Mapping
{
    /// <summary>
    /// Resolved Url for frontend
    /// </summary>
    internal class PublicUrlResolver
    {
        private readonly IUrlResolver _urlResolver;
        private readonly IContentLoader _contentLoader;
        private readonly IApplicationResolver _applicationResolver;
        private readonly IApplicationRepository _applicationRepository;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        private readonly PermanentUrlMapper _permanentUrlMapper;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IOptionsMonitor<RoutingOptions> _routingOptions;
        private readonly GraphUrlResolver _graphUrlResolver;
        private readonly ILogger<PublicUrlResolver> _logger;
        /// <summary>
        /// Relative URLs are resolved against this base so that System.Uri can parse them.
        /// AppendPath treats a result whose authority still equals this one as relative and returns
        /// only its path, query and fragment.
        /// </summary>
        private static readonly Uri BaseUri = new("cms://temp.internal");

        /// <summary>
        /// The contract name that TryGetAssetUrlForExternalContent looks for on a content type.
        /// </summary>
        private static readonly string AssetItemContractName = $"globalcontract:{GlobalContractKeys.AssetItem.TypeName}";

        public PublicUrlResolver(IUrlResolver urlResolver,
            IContentLoader contentLoader,
            IApplicationResolver applicationResolver,
            IApplicationRepository applicationRepository,
            IPermanentLinkMapper permanentLinkMapper,
            GraphUrlResolver graphUrlResolver,
            PermanentUrlMapper permanentUrlMapper,
            IContentTypeRepository contentTypeRepository,
            IOptionsMonitor<RoutingOptions> routingOptions,
            ILogger<PublicUrlResolver> logger)
        {
            _urlResolver = urlResolver;
            _contentLoader = contentLoader;
            _applicationResolver = applicationResolver;
            _applicationRepository = applicationRepository;
            _permanentLinkMapper = permanentLinkMapper;
            _permanentUrlMapper = permanentUrlMapper;
            _contentTypeRepository = contentTypeRepository;
            _routingOptions = routingOptions;
            _graphUrlResolver = graphUrlResolver;
            _logger = logger;
        }

        /// <summary>
        /// Delegates to the string overload, using the mapping context's language.
        /// </summary>
        public virtual async ValueTask<Content.Models.IndexedContentUrl> ResolveAsync(string url, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
        {
            return await ResolveAsync(url, mappingContext.Language, cancellationToken);
        }

        /// <summary>
        /// A mapped string takes the content route, with the mapped URL passed on as the original
        /// so its extra parts can be appended later. A string the mapper does not recognise is
        /// returned as-is with type External.
        /// </summary>
        public virtual async ValueTask<Content.Models.IndexedContentUrl> ResolveAsync(string url, string? language, CancellationToken cancellationToken)
        {

            if (_permanentUrlMapper.TryMapToExternal(url, out MappedInternalPermanentLink mappedLink))
            {
               // The mapper matched the string but gave no content link, so the mapped URL itself
               // is treated as an internal link.
               if (ContentReference.IsNullOrEmpty(mappedLink.ContentLink))
                {
                    return new Content.Models.IndexedContentUrl()
                    {
                        Default = mappedLink.ExternalUrl,
                        Type = Content.Models.IndexedLinkType.Internal
                    };
                }

                // The language stored on the mapped link wins, and the caller's language is used
                // only when that one is null.
                return await ResolveInternalAsync(mappedLink.ContentLink, mappedLink.Language ?? language, mappedLink.ContentGuid, mappedLink.ExternalUrl, cancellationToken);
            }

            return new Content.Models.IndexedContentUrl()
            {
                Default = url,
                Type = Content.Models.IndexedLinkType.External
            };
        }

        /// <summary>
        /// Gets the public url for this content reference.
        /// </summary>
        public virtual async ValueTask<Content.Models.IndexedContentUrl> ResolveAsync(ContentReference contentReference, PropertyMappingContext mappingContext, CancellationToken cancellationToken = default)
        {
            // No original URL is passed here, so Default stays null unless a routable URL is
            // found.
            return await ResolveInternalAsync(contentReference, mappingContext.Language, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Gets the public url for this content reference.
        /// </summary>
        public virtual async ValueTask<Content.Models.IndexedContentUrl> ResolveAsync(ContentReference contentReference, ContentMappingContext mappingContext, CancellationToken cancellationToken = default)
        {
            // A language the content is being indexed as a fallback for takes precedence over the
            // content's own language.
            var languageName = mappingContext.FallbackForLanguage ?? mappingContext.Content.Language();

            return await ResolveInternalAsync(contentReference, languageName, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Core of every reference route. It fills in the GUID, loads the item with master-language
        /// fallback, asks the search resolver for its URL, and then returns the first shape that
        /// applies. The four shapes, in order, are: not loaded, search-hosted asset, not routable,
        /// or routable.
        /// </summary>
        private async ValueTask<Content.Models.IndexedContentUrl> ResolveInternalAsync(ContentReference contentReference, string? language, Guid? contentGuid = default, string? original = default, CancellationToken cancellationToken = default)
        {
            // A supplied GUID is kept; otherwise the permanent link mapper is asked, and the GUID
            // stays null if it has no entry.
            contentGuid ??= _permanentLinkMapper.Find(contentReference)?.Guid;
            // The language must be a culture name, because CultureInfo.GetCultureInfo throws for
            // unknown names; no language is read as the invariant culture, as an empty name is.
            var pageCulture = CultureInfo.GetCultureInfo(language ?? string.Empty);

            IContent? resolvedItem = null;
            Uri? contentUrl;
            // Provider content with no known GUID is loaded by reference. Its GUID is then taken
            // from the loaded item unless that GUID is empty, and the search URL is asked for only
            // when the item loaded.
            if (!contentGuid.HasValue &&
                !string.IsNullOrEmpty(contentReference.ProviderName))
            {
                _contentLoader.TryGet(contentReference, new EPiServer.Core.LoaderOptions { LanguageLoaderOption.FallbackWithMaster(pageCulture) }, out resolvedItem);
                contentGuid = resolvedItem?.ContentGuid is { } value && value != Guid.Empty ? value : null;
                contentUrl = resolvedItem is null ? default : await _graphUrlResolver.ResolveAsync(resolvedItem);
            }
            else
            {
                // All other content is resolved and loaded by GUID, not by reference.
                contentUrl = await _graphUrlResolver.ResolveAsync(contentGuid.GetValueOrDefault());
                _contentLoader.TryGet(contentGuid.GetValueOrDefault(), new EPiServer.Core.LoaderOptions { LanguageLoaderOption.FallbackWithMaster(pageCulture) }, out resolvedItem);
            }

            // Built before the shape checks so that every result carries the same public
            // reference; it is null when no GUID was found.
            var publicContentReference = BuildPublicReference(contentReference, language, contentGuid);

            // The item could not be loaded. A warning is logged only for provider content, and the
            // original link is returned as the default.
            if (resolvedItem == null)
            {
                if (!string.IsNullOrEmpty(contentReference.ProviderName))
                {
                    _logger.UnresolvedExternalReference(contentReference, contentReference.ProviderName, language, contentGuid);
                }

                return new Content.Models.IndexedContentUrl()
                {
                    Default = original,
                    Internal = publicContentReference,
                    Graph = contentUrl,
                    Type = contentUrl.IsCustomGraphAuthority() ? Content.Models.IndexedLinkType.Graph : Content.Models.IndexedLinkType.Internal
                };
            }

            // Assets from search-hosted content types keep their own asset URL as both default and
            // hierarchical URL and are always typed Graph.
            if (TryGetAssetUrlForExternalContent(resolvedItem, out var assetUrl))
            {
                return new Content.Models.IndexedContentUrl()
                {
                    Default = assetUrl,
                    Hierarchical = assetUrl,
                    Internal = publicContentReference,
                    Graph = contentUrl,
                    Type = Content.Models.IndexedLinkType.Graph
                };
            }

            // Items without a route, such as blocks, get no path. Their host is looked up without
            // falling back to the default application, so Application and Host may both be null.
            if (resolvedItem is not IRoutable)
            {
                var (application, host) = await ResolveHost(resolvedItem.ContentLink, pageCulture, false, fallbackToDefault: false, cancellationToken);

                return new Content.Models.IndexedContentUrl()
                {
                    Default = original,
                    Internal = publicContentReference,
                    Graph = contentUrl,
                    Type = contentUrl.IsCustomGraphAuthority() ? Content.Models.IndexedLinkType.Graph : Content.Models.IndexedLinkType.Internal,
                    Application = application,
                    Host = host
                };
            }

            // Template validation is off so that items without a page template still get a
            // hierarchical URL in the default context mode.
            var url = _urlResolver.GetUrl(contentReference, language, new VirtualPathArguments { ContextMode = ContextMode.Default, ForceHierarchical = true, ValidateTemplate = false, });
            // Without a route URL the result takes the same shape as an unresolved item.
            if (url is null)
            {
                return new Content.Models.IndexedContentUrl()
                {
                    Default = original,
                    Internal = publicContentReference,
                    Graph = contentUrl,
                    Type = contentUrl.IsCustomGraphAuthority() ? Content.Models.IndexedLinkType.Graph : Content.Models.IndexedLinkType.Internal
                };
            }

            var result = await GetPublicUrls(url, resolvedItem, pageCulture, cancellationToken);

            // Application and Host are kept only when the default URL is absolute or an
            // application was found. For example, a relative /en/about/ with no application drops
            // both.
            var isAbsolutePath = false;
            if (Uri.TryCreate(result.DefaultUrl, UriKind.RelativeOrAbsolute, out var uri) && uri.IsAbsoluteUri)
            {
                isAbsolutePath = true;
            }
            else if (result.Application != null)
            {
                isAbsolutePath = true;
            }

            // Only the string route sets original, so extra parameters are appended only for
            // mapped links.
            if (original != null)
            {
                AppendExtraParameters(ref result, original);
            }

            return new Content.Models.IndexedContentUrl()
            {
                Default = result.DefaultUrl,
                Hierarchical = result.HierarchicalUrl,
                Internal = publicContentReference,
                Graph = contentUrl,
                Application = isAbsolutePath ? result.Application : null,
                Host = isAbsolutePath ? result.Host : null,
                Type = contentUrl.IsCustomGraphAuthority() ? Content.Models.IndexedLinkType.Graph : result.Type
            };
        }

        /// <summary>
        /// Succeeds only when the content type has source "graph", carries the asset contract, and
        /// has an "_assetMetadata.url" property that parses as a relative or absolute URI. The
        /// content type is loaded again on every call.
        /// </summary>
        private bool TryGetAssetUrlForExternalContent(IContent content, [NotNullWhen(true)] out string? assetUrl)
        {
            assetUrl = null;

            var contentType = _contentTypeRepository.Load(content.ContentTypeID);
            if (contentType.Source == "graph" &&
                contentType.Contracts.Any(c => c.Name == AssetItemContractName) &&
                content.TryGetComplexProperty("_assetMetadata.url", out var property) &&
                System.Uri.TryCreate(property.Value?.ToString(), UriKind.RelativeOrAbsolute, out var uri))
            {
                assetUrl = uri.ToString();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The GUID is written in "N" format, which is 32 hex digits with no hyphens. WorkID 0
        /// becomes an empty string and 42 becomes "42", and a missing provider name becomes an
        /// empty string. Without a GUID there is no public reference.
        /// </summary>
        private static Content.Models.PublicContentReference? BuildPublicReference(ContentReference contentReference, string? language, Guid? contentGuid)
        {
            if (contentGuid.HasValue)
            {
                return new Content.Models.PublicContentReference(contentGuid.Value.ToString("N") ?? string.Empty,
                    language,
                    contentReference.WorkID is not 0 ? contentReference.WorkID.ToString(CultureInfo.InvariantCulture) : string.Empty,
                    contentReference.ProviderName ?? string.Empty);
            }

            return null;
        }

        /// <summary>
        /// Takes urls by ref because it overwrites DefaultUrl and HierarchicalUrl on the caller's
        /// copy. For example, original "/x?loc=en&amp;extra=/details&amp;tab=2#top" yields the
        /// extra part "/details?tab=2#top", and a default URL of "/en/page/" then becomes
        /// "/en/page/details?tab=2#top".
        /// </summary>
        private void AppendExtraParameters(ref PublicUrls urls, string original)
        {
            // The original is combined with BaseUri so that relative permanent links parse.
            // Originals that cannot be parsed leave the URLs untouched.
            if (Uri.TryCreate(BaseUri, original, out var originalUri))
            {
                var query = GetExtraQuery(originalUri);
                if (!string.IsNullOrEmpty(query) && Uri.TryCreate(BaseUri, query, out var extraUri))
                {

                    // The query goes in before the path. AppendPath keeps the query, so in the
                    // example "/en/page/?tab=2" becomes "/en/page/details?tab=2".
                    var queryStrings = QueryHelpers.ParseQuery(extraUri.Query);
                    if (queryStrings.Count > 0)
                    {
                        // AddQueryString appends with '&' when the URL already has a query.
                        urls.DefaultUrl = QueryHelpers.AddQueryString(urls.DefaultUrl, queryStrings);
                        if (!string.IsNullOrEmpty(urls.HierarchicalUrl))
                        {
                            urls.HierarchicalUrl = QueryHelpers.AddQueryString(urls.HierarchicalUrl, queryStrings);
                        }
                    }

                    // When the extra part has no "extra" value, the path of the parsed extra URI
                    // is just "/", and nothing is appended.
                    if (!extraUri.AbsolutePath.Equals("/", StringComparison.OrdinalIgnoreCase))
                    {
                        urls.DefaultUrl = AppendPath(urls.DefaultUrl, extraUri.AbsolutePath);
                        if (!string.IsNullOrEmpty(urls.HierarchicalUrl))
                        {
                            urls.HierarchicalUrl = AppendPath(urls.HierarchicalUrl, extraUri.AbsolutePath);
                        }
                    }

                    if (!string.IsNullOrEmpty(extraUri.Fragment))
                    {
                        // A fragment already on the URL is kept, and the original's fragment is
                        // ignored for it.
                        if (!urls.DefaultUrl.Contains('#'))
                        {
                            urls.DefaultUrl += extraUri.Fragment;
                        }

                        if (!string.IsNullOrEmpty(urls.HierarchicalUrl) && !urls.HierarchicalUrl.Contains('#'))
                        {
                            urls.HierarchicalUrl += extraUri.Fragment;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts from the value of the "extra" parameter, or an empty string if it is missing. It
        /// drops "loc" and "extra", re-appends any remaining parameters, and adds the original
        /// fragment when the result has none. For example, "?loc=en&amp;tab=2" gives "?tab=2".
        /// </summary>
        private string GetExtraQuery(Uri uri)
        {
            var parameters = QueryHelpers.ParseQuery(uri.Query);
            parameters.TryGetValue("extra", out var extraParam);
            parameters.Remove("loc");
            parameters.Remove("extra");

            var val = extraParam.ToString();

            if (parameters.Count > 0)
            {
                val = QueryHelpers.AddQueryString(val, parameters);
            }

            if (!string.IsNullOrEmpty(uri.Fragment) && !val.Contains('#'))
            {
                val += uri.Fragment;
            }

            return val;
        }

        /// <summary>
        /// Both URLs start as the relative form of the resolved URL, typed Hierarchical. A page's
        /// link type may replace the default URL and the host. Media then becomes absolute on its
        /// host, External stays absolute, and everything else is made relative. Shortcut resolution
        /// calls this method again for the target page.
        /// </summary>
        private async ValueTask<PublicUrls> GetPublicUrls(string resolvedHierarchicalUrl, IContent content, CultureInfo language, CancellationToken cancellationToken)
        {
            var builder = new UrlBuilder(resolvedHierarchicalUrl);
            var relativePath = builder.ToRelative();
            var publicUrls = new PublicUrls
            {
                DefaultUrl = relativePath,
                HierarchicalUrl = relativePath,
                Type = Content.Models.IndexedLinkType.Hierarchical
            };

            // The media flag makes ResolveHost prefer a media host. Fallback to the default
            // application is allowed here.
            var (application, host) = await ResolveHost(content.ContentLink, language, content is IContentMedia, fallbackToDefault: true, cancellationToken);

            if (content is PageData page)
            {
                // The type, URL and host from the page are used only when a link type applies. The
                // host is replaced only when the page supplied one.
                var (type, url, appHost) = await GetPageUrl(page, cancellationToken);
                if (type.HasValue)
                {
                    publicUrls.Type = type.Value;
                    publicUrls.DefaultUrl = url!;

                    if (appHost is not null)
                    {
                        host = appHost;
                    }
                }
            }

            var urlResult = new UrlBuilder(publicUrls.DefaultUrl ?? string.Empty);

            // Media URLs are made absolute using the host's preferred scheme, host name and port.
            // The port is -1 when the host has no URL.
            if (content is IContentMedia && host is not null)
            {
                urlResult.Scheme = host.PreferredUrlScheme == UrlScheme.Https ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
                urlResult.Host = host.Url?.Host;
                urlResult.Port = host.Url?.Port ?? -1;

                publicUrls.DefaultUrl = urlResult.ToString();
            }
            else
            {
                // Only External URLs keep their scheme and host; every other type is reduced to
                // its relative form.
                publicUrls.DefaultUrl = publicUrls.Type == Content.Models.IndexedLinkType.External ? urlResult.ToString() : urlResult.ToRelative();
            }

            // The hierarchical URL is always the relative path resolved first, even when the
            // default URL was replaced.
            return new PublicUrls(publicUrls.Type, publicUrls.DefaultUrl, relativePath, application, host);
        }

        /// <summary>
        /// Returns a null type when the page should keep its normal hierarchical URL.
        /// </summary>
        private async ValueTask<(Content.Models.IndexedLinkType? type, string? url, ApplicationHost? host)> GetPageUrl(PageData page, CancellationToken cancellationToken)
        {
            switch (page.LinkType)
            {
                // Inactive pages get a type but no URL.
                case PageShortcutType.Inactive:
                    return (Content.Models.IndexedLinkType.Inactive, default, default);

                // A shortcut to another page takes the public URL of its target, worked out
                // through GetPublicUrls, so a target that is itself a shortcut is followed in
                // turn. A page that points to itself, compared without work IDs, keeps its own
                // URL.
                case PageShortcutType.Shortcut:
                    {
                        var pageLink = page["PageShortcutLink"] as ContentReference;

                        if (!page.ContentLink.CompareToIgnoreWorkID(pageLink))
                        {
                            var fetchDataPageLink = _permanentLinkMapper.Find(pageLink);

                            var actualPageLink = _urlResolver.GetUrl(pageLink, page.Language.Name, new VirtualPathArguments { ForceHierarchical = true, ContextMode = ContextMode.Default, ValidateTemplate = false });

                            // The target must have a route URL and must load by GUID with
                            // master-language fallback. Otherwise the page keeps its own URL.
                            if (!string.IsNullOrWhiteSpace(actualPageLink) && _contentLoader.TryGet(fetchDataPageLink.Guid, new EPiServer.Core.LoaderOptions { LanguageLoaderOption.FallbackWithMaster(page.Language) }, out IContent? result))
                            {
                                var permanentUrls = await GetPublicUrls(actualPageLink, result, page.Language, cancellationToken);
                                return (Content.Models.IndexedLinkType.Shortcut, permanentUrls.DefaultUrl, permanentUrls.Host);
                            }
                        }

                        return (default, default, default);
                    }
                // An external link keeps the page's own URL when the link routes back to the same
                // page or when there is no static link URL. Otherwise the static URL is returned
                // along with a host parsed from it.
                case PageShortcutType.External:
                    {
                        var pageLink = _urlResolver.Route(new UrlBuilder(page.LinkURL));
                        if ((pageLink is not null && pageLink.ContentLink.Equals(page.ContentLink, true)) || string.IsNullOrEmpty(page.StaticLinkURL))
                        {
                            return (default, default, default);
                        }

                        // For simple shortcuts, we just pass the page url
                        return (Content.Models.IndexedLinkType.External, page.StaticLinkURL, new UrlBuilder(page.StaticLinkURL).ToApplicationHost());
                    }
                // Other link types use the page's simple address when one is set, made
                // root-relative. For example, "about" becomes "/about".
                default:
                    return string.IsNullOrWhiteSpace(page.ExternalURL)
                        ? (default, default, default)
                        : (Content.Models.IndexedLinkType.Simple, page.ExternalURL[0] == '/' ? page.ExternalURL : $"/{page.ExternalURL}", default);
            }
        }

        /// <summary>
        /// Finds the application that owns the content. If it is not routable, only media falls
        /// back to the default application's media host, and everything else gets an empty
        /// resolution. For a routable application, media gets a media host and all other content
        /// gets the primary host for the language.
        /// </summary>
        private async ValueTask<ApplicationHostResolution> ResolveHost(ContentReference contentLink, CultureInfo language, bool isMediaData, bool fallbackToDefault, CancellationToken cancellationToken)
        {
            var application = await _applicationResolver.GetByContentAsync(contentLink, fallbackToDefault, cancellationToken);

            if (application is not IRoutableApplication routableApplication)
            {
                if (!isMediaData)
                {
                    return ApplicationHostResolution.Empty;
                }

                var defaultApplication = await _applicationRepository.GetDefaultAsync() as IRoutableApplication;
                var mediaHost = ResolveHostForMedia(defaultApplication, language);
                // The default application is passed through an "as Application" cast, so the
                // resolution may carry a host with a null application.
                return new ApplicationHostResolution(defaultApplication as Application, mediaHost);
            }

            var host = isMediaData ? ResolveHostForMedia(routableApplication, language) : ResolvePrimaryOrDefaultHost(routableApplication, language);
            return new ApplicationHostResolution(application, host);
        }

        /// <summary>
        /// Tries, in order, the application's Media host, then the configured fallback media host,
        /// and then, for an in-process website only, its primary or default host. Otherwise it
        /// returns null.
        /// </summary>
        private ApplicationHost? ResolveHostForMedia(IRoutableApplication? routableApplication, CultureInfo language)
        {
            var mediaHost = routableApplication?.Hosts.FirstOfType(ApplicationHostType.Media);
            if (mediaHost != null)
            {
                return mediaHost;
            }

            if (TryCreateFallbackMediaHost(out var fallbackMediaHost))
            {
                return fallbackMediaHost;
            }

            if (routableApplication is InProcessWebsite && mediaHost == null)
            {
                mediaHost = ResolvePrimaryOrDefaultHost(routableApplication, language);
            }

            return mediaHost;
        }

        /// <summary>
        /// Looks for a Primary host and then an Undefined host, in three passes: the hosts for the
        /// given language, then all hosts, then the Hosts collection. The all-hosts list is lazy,
        /// so it is fetched only when the first pass finds nothing.
        /// </summary>
        private static ApplicationHost? ResolvePrimaryOrDefaultHost(IRoutableApplication routableApplication, CultureInfo language)
        {
            var currentHosts = routableApplication.GetHosts(language, false).ToArray();
            var allHosts = new Lazy<IEnumerable<ApplicationHost>>(() => routableApplication.GetHosts(null, false));
#pragma warning disable CS0618
            return (currentHosts.FirstOfType(ApplicationHostType.Primary) ?? currentHosts.FirstOfType(ApplicationHostType.Undefined))
                ?? (allHosts.Value.FirstOfType(ApplicationHostType.Primary) ?? allHosts.Value.FirstOfType(ApplicationHostType.Undefined))
                ?? (routableApplication.Hosts.FirstOfType(ApplicationHostType.Primary) ?? routableApplication.Hosts.FirstOfType(ApplicationHostType.Undefined));
#pragma warning restore CS0618
        }

        private bool TryCreateFallbackMediaHost(out ApplicationHost? mediaHost)
        {
            mediaHost = null;
            var mediaBaseUri = _routingOptions.CurrentValue.FallbackMediaHost;
            if (mediaBaseUri == null)
            {
                return false;
            }

            mediaHost = new ApplicationHost(mediaBaseUri.GetComponents(UriComponents.StrongAuthority, UriFormat.SafeUnescaped))
            {
                PreferredUrlScheme = mediaBaseUri.Scheme == Uri.UriSchemeHttps ? UrlScheme.Https : UrlScheme.Http,
                Type = ApplicationHostType.Media
            };

            return true;
        }

        /// <summary>
        /// A relative URL is made absolute against BaseUri, and the path is appended without its
        /// leading slash. For example, "/en/page/?tab=2" plus "/details" gives path
        /// "/en/page/details". If the authority is still BaseUri's, only the escaped path, query
        /// and fragment are returned; otherwise the full absolute URL is returned.
        /// </summary>
        private static string AppendPath(string url, string path)
        {
            var sourceUri = new Uri(url, UriKind.RelativeOrAbsolute);
            if (!sourceUri.IsAbsoluteUri)
            {
                sourceUri = new Uri(BaseUri, url);
            }

            var uriBuilder = new UriBuilder(sourceUri);
            uriBuilder.Path += path.TrimStart('/');

            if (uriBuilder.Uri.Authority != BaseUri.Authority)
            {
                return uriBuilder.Uri.ToString();
            }

            return uriBuilder.Uri.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.UriEscaped);

        }

        /// <summary>
        /// Positional record struct properties are settable, which lets GetPublicUrls and
        /// AppendExtraParameters update a copy in place.
        /// </summary>
        private record struct PublicUrls(Content.Models.IndexedLinkType Type, string? DefaultUrl, string? HierarchicalUrl, Application? Application, ApplicationHost? Host);
    }
}
