/*
 * Searches content for the CMS search box through a hosted GraphQL content service, then turns the
 * hits back into locally loaded content shown as search results. Search reads an optional numeric
 * content ID from the phrase and resolves any requested search roots into the keys the service
 * filters on. It pages through the service in blocks of 100, loads each hit from the content
 * repository in its own language and filters it by recycle-bin, deleted-state and
 * local-asset-folder rules. It then drops repeats and builds a result with an edit URL and
 * tooltip. The request headers sent with each query are built from the current user's claims and
 * whether the search targets the waste basket.
 */
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Web;
using EPiServer;
using EPiServer.Applications;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Shell.Web.Mvc.Html;
using EPiServer.Web.Routing;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Content;
using Dalnonix.Graph.Cms.Extensions;
using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Core.Client;
using Microsoft.AspNetCore.Http;

using ContentReference = EPiServer.Core.ContentReference;

namespace Dalnonix.Graph.Cms.SearchProviders
{
    /// <summary>
    /// Pairs a local content reference with the culture of one hit, so each language version
    /// returned by the service is loaded in that language.
    /// </summary>
    [DebuggerDisplay("Id={ContentLink},Loc={Language.Name}")]
    internal class ContentInLanguageReference
    {
        public ContentReference ContentLink { get; set; }
        public CultureInfo Language { get; set; }
    }

    /// <summary>
    /// One hit from the service; only the _metadata object is mapped, so the __typename and
    /// ContentType fields the query requests are ignored on deserialization.
    /// </summary>
    [DebuggerDisplay("Name={Meta.Name},Loc={Meta.Language},Id={Meta.ContentGuid}")]
    internal class Item
    {
        [JsonPropertyName("_metadata")]
        public ContentMetadata Meta { get; set; }
    }

    /// <summary>
    /// Property names match the aliases the GraphQL queries give to displayName, locale and key,
    /// which is how the default case-sensitive deserializer fills them.
    /// </summary>
    internal class ContentMetadata
    {
        public string Name { get; set; }
        public string Language { get; set; }
        public string ContentGuid { get; set; }
    }

    internal class ContentData
    {
        [JsonPropertyName("items")]
        public List<Item> Items { get; set; } = new List<Item>();
    }

    /// <summary>
    /// The response path data._Content.items is mirrored by SearchResponse, SearchResponseData and
    /// ContentData in that order.
    /// </summary>
    internal class SearchResponseData
    {
        [JsonPropertyName("_Content")]
        public ContentData Content { get; set; }
    }

    internal class SearchResponse
    {
        [JsonPropertyName("data")]
        public SearchResponseData Data { get; set; }
    }

    /// <summary>
    /// TContentType lets a subclass narrow the loaded content type used in the tooltip; the cast in
    /// CreateSearchResult yields null when the type does not match.
    /// </summary>
    internal abstract class ContentSearchProviderBase<TContentData, TContentType> : ISearchProvider, ISortable
        where TContentData : class, IContentData
        where TContentType : ContentType
    {
        /// <summary>
        /// Together these cap the paging at 5 requests of 100 hits, so at most 500 hits are
        /// examined per search.
        /// </summary>
        private const int SearchQueryMaxAttempts = 5;
        private const int SearchQueryPageSize = 100;

        /// <summary>
        /// Used when no search roots were resolved: it restricts hits to $types and accepts a
        /// display-name match or prefix, a type-name like, a full-text match, or an exact key equal
        /// to $searchId. Results are ordered by relevance and then by display name, and locale ALL
        /// returns every language version as a separate item. The doubled quotes are
        /// verbatim-string escapes for a single quote.
        /// </summary>
        private static readonly string UnscopedGraphQlQuery =
            @"query SearchProvider(
                    $limit: Int
                    $skip: Int
                    $searchPhrase: String
                    $searchId: String
                    $types: [String]
                ){
                    _Content(
                        orderBy: {
                          _ranking: RELEVANCE,
                          _metadata: {
                            displayName: ASC
                          }
                        }
                        locale: ALL
                        limit: $limit
                        skip: $skip
                        where: {
                            _metadata: { types: { in: $types } }
                            _or: [
                                { _metadata: { displayName: { boost: 10, match: $searchPhrase, synonyms: [ONE, TWO] } } }
                                { _metadata: { displayName: { boost: 10, startsWith: $searchPhrase, synonyms: [ONE, TWO] } } }
                                { _metadata: { types: { like: ""%${searchPhrase}%"" } } }
                                { _fulltext: { match: $searchPhrase, synonyms: [ONE, TWO] } }
                                { _metadata: { key: { eq: $searchId } } }
                            ]
                        }
                    ){
                        items {
                          _metadata {
                            __typename
                            Name: displayName
                            ContentType: types
                            ContentGuid: key
                            Language: locale
                        }
                      }
                    }
                }";
        /// <summary>
        /// Same filter as the unscoped query, with a third _and clause that keeps only items whose
        /// key, path or container is in $rootKeys, so both a root itself and anything beneath it
        /// can match.
        /// </summary>
        private static readonly string RootScopedGraphQlQuery =
            @"query SearchProvider(
                    $limit: Int
                    $skip: Int
                    $searchPhrase: String
                    $searchId: String
                    $types: [String]
                    $rootKeys: [String]
                ){
                    _Content(
                        orderBy: {
                          _ranking: RELEVANCE,
                          _metadata: {
                            displayName: ASC
                          }
                        }
                        locale: ALL
                        limit: $limit
                        skip: $skip
                        where: {
                            _and: [
                                { _metadata: { types: { in: $types } } }
                                {
                                    _or: [
                                        { _metadata: { displayName: { boost: 10, match: $searchPhrase, synonyms: [ONE, TWO] } } }
                                        { _metadata: { displayName: { boost: 10, startsWith: $searchPhrase, synonyms: [ONE, TWO] } } }
                                        { _metadata: { types: { like: ""%${searchPhrase}%"" } } }
                                        { _fulltext: { match: $searchPhrase, synonyms: [ONE, TWO] } }
                                        { _metadata: { key: { eq: $searchId } } }
                                    ]
                                }
                                {
                                    _or: [
                                        { _metadata: { key: { in: $rootKeys } } }
                                        { _metadata: { path: { in: $rootKeys } } }
                                        { _metadata: { container: { in: $rootKeys } } }
                                    ]
                                }
                            ]
                        }
                    ){
                        items {
                          _metadata {
                            __typename
                            Name: displayName
                            ContentType: types
                            ContentGuid: key
                            Language: locale
                        }
                      }
                    }
                }";
        #region Properties

        public abstract string Area { get; }
        public abstract string Category { get; }

        protected abstract string IconCssClass { get; }

        /// <summary>
        /// Subclasses override these hooks to choose the GraphQL types searched and the
        /// localization keys used for tooltips.
        /// </summary>
        protected virtual string ContentType => string.Empty;

        /// <summary>
        /// Sent as the $types variable, so every hit is limited to these type names.
        /// </summary>
        protected virtual string[] GraphTypes => new[] { ContentKeys.Content.TypeName };

        /// <summary>
        /// When left empty, CreateToolTip adds no tooltip elements at all.
        /// </summary>
        protected virtual string ToolTipResourceKeyBase => string.Empty;

        protected virtual string ToolTipContentTypeNameResourceKey => string.Empty;

        /// <summary>
        /// Builds the edit link for a result and can be replaced after construction; GetEditUrl
        /// always goes through it.
        /// </summary>
        public Func<TContentData, ContentReference, string, string> EditPath { get; set; }

        /// <summary>
        /// Fixed ordering value reported through ISortable.
        /// </summary>
        public int SortOrder => 100;

        protected LocalizationService LocalizationService { get; }

        #endregion

        #region Fields

        private readonly IApplicationResolver _applicationResolver;
        private readonly UIDescriptorRegistry _uiDescriptorRegistry;
        private readonly EditUrlResolver _editUrlResolver;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentRepository _contentRepository;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IGraphClient _graphClient;
        private readonly IContentLoader _contentLoader;
        private readonly GraphRequestHeadersProvider _graphRequestHeadersProvider;

        #endregion

        /// <summary>
        /// Only five dependencies are null-checked here; the rest are stored as given.
        /// </summary>
        protected ContentSearchProviderBase(LocalizationService localizationService,
            IApplicationResolver applicationResolver,
            IContentTypeRepository contentTypeRepository,
            UIDescriptorRegistry uiDescriptorRegistry,
            EditUrlResolver editUrlResolver,
            IContentRepository contentRepository,
            IHttpContextAccessor contextAccessor,
            IGraphClient graphClient,
            IContentLoader contentLoader,
            GraphRequestHeadersProvider graphRequestHeadersProvider)
        {
            ArgumentNullException.ThrowIfNull(localizationService);
            ArgumentNullException.ThrowIfNull(applicationResolver);
            ArgumentNullException.ThrowIfNull(uiDescriptorRegistry);
            ArgumentNullException.ThrowIfNull(contentTypeRepository);
            ArgumentNullException.ThrowIfNull(graphRequestHeadersProvider);

            LocalizationService = localizationService;
            _applicationResolver = applicationResolver;
            _uiDescriptorRegistry = uiDescriptorRegistry;
            _editUrlResolver = editUrlResolver;
            _contentTypeRepository = contentTypeRepository;
            _contentRepository = contentRepository;
            _contextAccessor = contextAccessor;
            _graphClient = graphClient;
            _contentLoader = contentLoader;
            _graphRequestHeadersProvider = graphRequestHeadersProvider;

            // The default edit path checks for a missing resolver when it is called rather than at
            // construction, returning an empty string then. A blank language name passes no
            // language to the resolver.
            EditPath = (contentData, contentLink, languageName)
                    => _editUrlResolver == null
                        ? string.Empty
                        : _editUrlResolver.GetEditViewUrl(((IContent)contentData).ContentLink, new EditUrlArguments
                        {
                            Language = !string.IsNullOrWhiteSpace(languageName) ? CultureInfo.GetCultureInfo(languageName) : null
                        }).ToString();
        }

        /// <summary>
        /// Example: "42" gives 42 and "42", while "news" gives 0 and "news". A null query gives 0
        /// and an empty string, so no ID lookup happens and the phrase is empty.
        /// </summary>
        private static void ParseContentIdAndUnescapeSpecialChars(string query, out int convertedInt, out string newQuery)
        {
            convertedInt = 0;
            newQuery = "";
            if (query == null)
            {
                return;
            }

            if (!int.TryParse(query, out convertedInt))
            {
                convertedInt = 0;
            }

            // Regex.Unescape turns escape sequences back into literal characters, so "a\.b"
            // becomes "a.b" before it is sent as the phrase; a phrase it cannot unescape, such as
            // "a\q", is sent as typed.
            try
            {
                newQuery = Regex.Unescape(query);
            }
            catch (ArgumentException)
            {
                newQuery = query;
            }
        }

        public virtual IEnumerable<SearchResult> Search(Query query)
        {
            // The raw phrase is used both as a possible content ID and as the text searched.
            ParseContentIdAndUnescapeSpecialChars(query.SearchQuery, out var id, out var unescapedQuery);

            var idGuid = System.Guid.Empty;
            // A positive ID is resolved locally in its master language so its GUID can be matched
            // against the service's key field. When no content is found, idGuid keeps its initial
            // value.
            if (id > 0 &&
                _contentRepository.TryGet(new ContentReference(id), new LoaderOptions { LanguageLoaderOption.MasterLanguage() }, out IContent idContent) &&
                idContent != null)
            {
                idGuid = idContent.ContentGuid;
            }

            // This has to run before the query is chosen, because an empty root-key list selects
            // the unscoped query.
            var (graphRoots, localAssetFolderRoots, resolvedSearchRoots) = ResolveSearchRoots(query, out var rootsRequestedButUnresolved);

            // Roots were asked for but none loaded, so an empty result is returned rather than
            // widening the search to all content.
            if (rootsRequestedButUnresolved)
            {
                return Array.Empty<SearchResult>();
            }

            var recycleBinSearch = IsRecycleBinSearch(query);
            var scopedSearch = graphRoots.Count > 0;
            // The result count is clamped: MaxResults 0 gives 20, 30 gives 30, and 250 gives 100.
            var maximumNumber = query.MaxResults > 0 ? Math.Min(ContentSearchProviderConstants.MaxGraphQlLimit, query.MaxResults) : ContentSearchProviderConstants.GraphQlLimit;
            var filterOnDeleted = IsFilterOnDeletedRequested(query);
            var customRequestHeaders = CreateCustomRequestHeaders(query);
            var graphQuery = BuildGraphQlQuery(scopedSearch);
            var searchResults = new List<SearchResult>();
            // Holds result Ids already added; since the Id has no language, a page found in two
            // languages is listed once, in the first language met.
            var seenResults = new HashSet<string>();

            // The loop keeps fetching pages until enough results pass the local filters, because
            // filtering can discard many hits. Example: if only 40 of the first 100 hits survive
            // and 100 are wanted, a second page is fetched with skip 100.
            for (var attempt = 0; attempt < SearchQueryMaxAttempts && searchResults.Count < maximumNumber; attempt++)
            {
                var skip = attempt * SearchQueryPageSize;

                // Two variable shapes are needed because the unscoped query declares no $rootKeys
                // variable. searchId is always sent in the "N" format, which is 32 hex digits
                // without hyphens.
                object queryVariables = scopedSearch
                        ? new
                        {
                            limit = SearchQueryPageSize,
                            skip,
                            searchPhrase = unescapedQuery,
                            searchId = idGuid.ToString("N"),
                            types = GraphTypes,
                            rootKeys = graphRoots
                        }
                        : new
                        {
                            limit = SearchQueryPageSize,
                            skip,
                            searchPhrase = unescapedQuery,
                            searchId = idGuid.ToString("N"),
                            types = GraphTypes
                        };

                var res = _graphClient.Query(graphQuery, queryVariables, customRequestHeaders);
                var searchResponse = JsonSerializer.Deserialize<SearchResponse>(res);
                var items = searchResponse?.Data?.Content?.Items;

                // A missing or empty page means there are no more hits, so paging stops.
                if (items == null || items.Count == 0)
                {
                    break;
                }

                // Each hit's GUID is mapped to a local content reference in its master language; a
                // hit with a blank, unparseable or unknown GUID carries an empty reference. A
                // blank locale becomes the invariant culture.
                var contentRefs = items.Select(item => new ContentInLanguageReference
                {
                    ContentLink = !string.IsNullOrWhiteSpace(item.Meta.ContentGuid) &&
                                  System.Guid.TryParse(item.Meta.ContentGuid, out var contentGuid)
                                        ? _contentLoader.TryGet(contentGuid, new LoaderOptions { LanguageLoaderOption.MasterLanguage() }, out IContent content) && content != null
                                            ? content.ContentLink
                                            : ContentReference.EmptyReference
                                        : ContentReference.EmptyReference,
                    Language = string.IsNullOrEmpty(item.Meta?.Language) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(item.Meta.Language)
                });

                foreach (var contentRef in contentRefs)
                {
                    if (searchResults.Count >= maximumNumber)
                    {
                        break;
                    }

                    // Loading through TContentData also drops hits that are not of this provider's
                    // content type.
                    if (_contentRepository.TryGet(contentRef.ContentLink, contentRef.Language, out TContentData contentData))
                    {
                        // A recycle-bin search keeps only deleted content.
                        if (recycleBinSearch)
                        {
                            if (contentData is not IContent { IsDeleted: true })
                            {
                                continue;
                            }
                        }

                        // The filterOnDeleted parameter removes deleted content from normal
                        // searches.
                        if (filterOnDeleted)
                        {
                            if (contentData is IContent { IsDeleted: true })
                            {
                                continue;
                            }
                        }

                        // This only filters when an asset-folder root with an owner was requested.
                        if (!IsInLocalAssetFolderRoots(contentData, localAssetFolderRoots, resolvedSearchRoots))
                        {
                            continue;
                        }

                        var searchResult = CreateSearchResult(contentData);

                        // HashSet.Add returns false for an Id already seen, which keeps the first
                        // occurrence.
                        if (seenResults.Add(searchResult.Metadata["Id"]))
                        {
                            searchResults.Add(searchResult);
                        }
                    }
                }

                // A short page means the service has no more hits, which saves one empty request.
                if (items.Count < SearchQueryPageSize)
                {
                    break;
                }
            }

            return searchResults;
        }

        /// <summary>
        /// Returns the keys sent to the service, the requested roots that are owned asset folders,
        /// and every root that loaded. The out flag marks a scope that was asked for but matched
        /// nothing.
        /// </summary>
        private (List<string> GraphRoots, List<ContentReference> LocalAssetFolderRoots, List<ContentReference> ResolvedSearchRoots) ResolveSearchRoots(Query query, out bool rootsRequestedButUnresolved)
        {
            rootsRequestedButUnresolved = false;

            // A non-collection sequence is copied once, so Count and the loop do not enumerate it
            // twice; a null list becomes empty.
            var rootInputs = query.SearchRoots as ICollection<string>
                ?? new List<string>((query.SearchRoots ?? Array.Empty<string>()));

            var rootKeys = new HashSet<string>();
            var localAssetFolderRoots = new List<ContentReference>();
            var resolvedSearchRoots = new List<ContentReference>();

            foreach (var searchRoot in rootInputs)
            {
                // Inputs that do not parse as references are skipped silently.
                if (!ContentReference.TryParse(searchRoot, out var searchRootReference))
                {
                    continue;
                }

                if (_contentRepository.TryGet<IContent>(searchRootReference, new LoaderOptions { LanguageLoaderOption.MasterLanguage() }, out var loadedRoot) && loadedRoot != null)
                {
                    rootKeys.Add(loadedRoot.Key());
                    resolvedSearchRoots.Add(searchRootReference);

                    // A root that is an asset folder with a non-empty owner is remembered for the
                    // local-only check in IsInLocalAssetFolderRoots.
                    if (loadedRoot is IContentAsset assetContent && assetContent.ContentOwnerID != Guid.Empty)
                    {
                        localAssetFolderRoots.Add(searchRootReference);
                    }

                    AddCompatibilityRootKeys(searchRootReference, loadedRoot, rootKeys);
                }
            }

            // Blank or unparseable inputs still count here. Example: roots ["", "x"] where neither
            // loads give Count 2 and no keys, so the flag is true and the search returns nothing.
            rootsRequestedButUnresolved = rootInputs.Count > 0 && rootKeys.Count == 0;

            return (rootKeys.ToList(), localAssetFolderRoots, resolvedSearchRoots);
        }

        /// <summary>
        /// Widens the key set so hits still match when the service has no path or container data
        /// for a root. For a built-in system root, the keys of its direct children are added. For
        /// an owned asset folder, the owner's key is added.
        /// </summary>
        private void AddCompatibilityRootKeys(ContentReference rootReference, IContent rootContent, HashSet<string> rootKeys)
        {
            // Keep compatibility for installations where these built-in roots may not be explicitly rooted/path indexed.
            if (SystemContent.AllKeys.Contains(rootContent.Key()))
            {
                foreach (var child in _contentLoader.GetChildren<IContent>(rootReference, new LoaderOptions { LanguageLoaderOption.MasterLanguage() }))
                {
                    rootKeys.Add(child.Key());
                }
            }

            if (rootContent is IContentAsset rootAsset && rootAsset.ContentOwnerID != Guid.Empty)
            {
                if (_contentLoader.TryGet<IContent>(rootAsset.ContentOwnerID, new LoaderOptions { LanguageLoaderOption.MasterLanguage() }, out var ownerContent) && ownerContent != null)
                {
                    rootKeys.Add(ownerContent.Key());
                }
            }
        }

        /// <summary>
        /// Returns true when no owned asset-folder root was requested, or when the item is not
        /// IContent.
        /// </summary>
        private bool IsInLocalAssetFolderRoots(TContentData contentData, List<ContentReference> localAssetFolderRoots, List<ContentReference> resolvedSearchRoots)
        {
            if (localAssetFolderRoots.Count == 0 || contentData is not IContent content)
            {
                return true;
            }

            // Limit explicit asset-folder search roots to local items only.
            foreach (var root in resolvedSearchRoots)
            {
                // CompareToIgnoreWorkID treats different versions of the same content as equal.
                if (content.ContentLink.CompareToIgnoreWorkID(root) || (content.ParentLink?.CompareToIgnoreWorkID(root) ?? false))
                {
                    return true;
                }
            }

            // The ancestor walk is the costlier check, so it runs only after the direct checks
            // fail.
            IEnumerable<IContent> ancestors = _contentLoader.GetAncestors(content.ContentLink);
            if (ancestors != null)
            {
                foreach (IContent ancestor in ancestors)
                {
                    foreach (var root in resolvedSearchRoots)
                    {
                        if (ancestor.ContentLink.CompareToIgnoreWorkID(root))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private static bool IsWastebasketSearch(Query query)
        {
            var searchRoots = query.SearchRoots;
            if (searchRoots == null)
            {
                return false;
            }

            return searchRoots.Any(searchRoot => ContentReference.TryParse(searchRoot, out var contentRef) &&
                                                 ContentReference.WasteBasket.CompareToIgnoreWorkID(contentRef));
        }

        /// <summary>
        /// Accepts a bool, a string, or a JsonElement holding a JSON boolean or string.
        /// bool.TryParse ignores case, so "TRUE" is on, while "1", a number, or an absent key is
        /// off.
        /// </summary>
        private static bool IsFilterOnDeletedRequested(Query query)
        {
            if (query.Parameters == null || !query.Parameters.TryGetValue("filterOnDeleted", out var rawValue))
            {
                return false;
            }

            return rawValue switch
            {
                bool boolValue => boolValue,
                string textValue => bool.TryParse(textValue, out var parsedTextValue) && parsedTextValue,
                JsonElement jsonElement => jsonElement.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => bool.TryParse(jsonElement.GetString(), out var parsedJsonText) && parsedJsonText,
                    _ => false
                },
                _ => false
            };
        }

        /// <summary>
        /// The claim types come from the current identity when it is a ClaimsIdentity, otherwise
        /// the fixed defaults are used. Without an HttpContext there are no claims, no name and the
        /// user is unauthenticated.
        /// </summary>
        private Dictionary<string, string> CreateCustomRequestHeaders(Query query)
        {
            // Use configured claim types if available; fall back to well-known defaults.
            string roleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
            string nameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";

            if (_contextAccessor.HttpContext?.User.Identity is ClaimsIdentity { } identity)
            {
                roleClaimType = identity.RoleClaimType;
                nameClaimType = identity.NameClaimType;
            }

            IEnumerable<Claim> claims = _contextAccessor.HttpContext?.User.Claims ?? Enumerable.Empty<Claim>();

            // Distinct collapses repeated role claims before they reach the header provider.
            var claimRoles = claims.Where(c => c.Type == roleClaimType).Select(c => c.Value).Distinct();

            // Only the first name claim is used, and a missing name is sent as an empty string.
            string personaName = claims.Where(c => c.Type == nameClaimType).Select(c => c.Value).FirstOrDefault();

            var isAuthenticated = _contextAccessor.HttpContext?.User.Identity?.IsAuthenticated ?? false;

            var isRecycleBinSearch = IsRecycleBinSearch(query);

            return _graphRequestHeadersProvider
                .GetHeaders(personaName ?? string.Empty, claimRoles, isAuthenticated, isRecycleBinSearch);
        }

        /// <summary>
        /// True only when there is at least one non-blank root and every one of them parses to the
        /// waste basket. Example: roots [waste basket, some page] give false, so deleted-only
        /// filtering is not applied.
        /// </summary>
        internal static bool IsRecycleBinSearch(Query query)
        {
            var searchRoots = query.SearchRoots?.Where(root => !string.IsNullOrWhiteSpace(root)).ToArray()
                ?? System.Array.Empty<string>();

            if (searchRoots.Length == 0)
            {
                return false;
            }

            return searchRoots.All(root =>
                ContentReference.TryParse(root, out var parsedRoot) &&
                ContentReference.WasteBasket.CompareToIgnoreWorkID(parsedRoot));
        }

        /// <summary>
        /// Picks the query text whose declared variables match the object Search builds for the
        /// same flag.
        /// </summary>
        private static string BuildGraphQlQuery(bool scopeToSearchRoots)
        {
            if (!scopeToSearchRoots)
            {
                return UnscopedGraphQlQuery;
            }


            return RootScopedGraphQlQuery;
        }

        /// <summary>
        /// The edit URL is always built through EditPath, using the content's language name when it
        /// is localizable. onCurrentHost turns false only when the content's routable application
        /// has a URL that differs from the URL of the current request's application.
        /// </summary>
        private string GetEditUrl(TContentData contentData, out bool onCurrentHost)
        {
            var contentReference = ((IContent)contentData).ContentLink;
            var languageName = string.Empty;
            if (contentData is ILocalizable localizable)
            {
                languageName = localizable.Language.Name;
            }


            var result = EditPath(contentData, contentReference, languageName);
            onCurrentHost = true;
            var contentApplication = _applicationResolver.GetByContent(contentReference, true) as IRoutableApplication;
            var contextApplication = _applicationResolver.GetByContext() as IRoutableApplication;
            if (contentApplication?.Url != null && contentApplication.Url != contextApplication?.Url)
            {
                onCurrentHost = false;
            }

            return result;
        }

        /// <summary>
        /// The content name is HTML-encoded before display. Metadata["Id"] is the content link with
        /// no language, and Search relies on it to drop repeats. TypeId is formatted with the
        /// invariant culture so it reads the same in every UI locale.
        /// </summary>
        private SearchResult CreateSearchResult(TContentData contentData)
        {
            ArgumentNullException.ThrowIfNull(contentData);

            if (contentData is not IContent content)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Argument {0} must implement interface EPiServer.Core.IContent", nameof(contentData)));
            }

            var changeTracking = contentData as IChangeTrackable;
            // The cast gives null when the loaded type is not a TContentType, and the tooltip then
            // shows an empty type name.
            var contentType = _contentTypeRepository.Load(content.ContentTypeID) as TContentType;

            var languageBranch = string.Empty;
            var language = string.Empty;
            if (contentData is ILocalizable localizable)
            {
                languageBranch = localizable.Language != null ? localizable.Language.Name : string.Empty;
                language = localizable.Language != null ? localizable.Language.NativeName : string.Empty;
            }

            SearchResult result = new SearchResult(GetEditUrl(contentData, out bool onCurrentHost), HttpUtility.HtmlEncode(content.Name))
            {
                IconCssClass = IconCssClass,
                Metadata =
                {
                    ["Id"] = content.ContentLink.ToString(),
                    ["ParentId"] = content.ParentLink.ToString(),
                    ["IsOnCurrentHost"] = onCurrentHost ? "true" : "false",
                    ["TypeIdentifier"] = content.GetTypeIdentifier(_uiDescriptorRegistry),
                    ["LanguageBranch"] = languageBranch,
                    ["TypeId"] = content.ContentTypeID.ToString(CultureInfo.InvariantCulture)
                },
                Language = language
            };

            CreateToolTip(content, changeTracking, result, contentType);

            return result;
        }

        /// <summary>
        /// Resource keys are built as "{base}/suffix", so a base of "x/tooltip" reads
        /// "x/tooltip/id". The changed and created rows are added only for change-trackable
        /// content.
        /// </summary>
        private void CreateToolTip(IContent content, IChangeTrackable changeTracking, SearchResult result, TContentType contentType)
        {
            if (!string.IsNullOrEmpty(ToolTipResourceKeyBase))
            {
                var idTitle = string.Format(CultureInfo.InvariantCulture, "{0}/id", ToolTipResourceKeyBase);
                var id = new ToolTipElement(LocalizationService.GetString(idTitle), content.ContentLink.ToString());
                result.ToolTipElements.Add(id);

                if (changeTracking != null)
                {
                    var changedTitle = string.Format(CultureInfo.InvariantCulture, "{0}/changed", ToolTipResourceKeyBase);
                    var changed = new ToolTipElement(LocalizationService.GetString(changedTitle), changeTracking.Changed.ToString(CultureInfo.CurrentCulture));
                    result.ToolTipElements.Add(changed);

                    var createdTitle = string.Format(CultureInfo.InvariantCulture, "{0}/created", ToolTipResourceKeyBase);
                    var created = new ToolTipElement(LocalizationService.GetString(createdTitle), changeTracking.Created.ToString(CultureInfo.CurrentCulture));
                    result.ToolTipElements.Add(created);
                }

                // The content type row needs its own resource key; its value is the localized,
                // HTML-encoded name of the type, or empty when no type was loaded.
                if (!string.IsNullOrEmpty(ToolTipContentTypeNameResourceKey))
                {
                    var contentTypeTitle = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", ToolTipResourceKeyBase, ToolTipContentTypeNameResourceKey);
                    var contentTypeElement = new ToolTipElement(LocalizationService.GetString(contentTypeTitle), contentType != null
                        ? HttpUtility.HtmlEncode(LocalizationService.Current.GetContentTypeName(contentType))
                        : string.Empty);
                    result.ToolTipElements.Add(contentTypeElement);
                }
            }
        }
    }
}
