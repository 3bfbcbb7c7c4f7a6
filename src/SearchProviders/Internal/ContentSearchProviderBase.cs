/*
 * Runs a content editor search against the headless content index and maps the hits back to CMS
 * content. Search builds the locale and id variables and sends a fixed GraphQL query with headers
 * built from the current user's name and role claims. It deserializes the reply into the small
 * internal response types at the bottom and resolves each hit's key to a content reference through
 * the loader. Each loaded item becomes a SearchResult with an edit link, metadata and, when the
 * subclass supplies resource keys, tooltips. Subclasses only fix the two type parameters and
 * supply the area, category, icon and tooltip keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Web;

using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Enterprise;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Serialization;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Web.Routing;

using Microsoft.AspNetCore.Http;

using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Core;

namespace Dalnonix.Graph.Cms.SearchProviders.Internal
{
    /// <summary>
    /// TContentData decides which kinds of content survive into the results. TContentType is the
    /// type class the tooltip reads the type name from, and a failed cast to it leaves the type
    /// tooltip empty.
    /// </summary>
    public abstract class ContentSearchProviderBase<TContentData, TContentType> : ISearchProvider, EPiServer.Framework.ISortable
        where TContentData : class, IContentData
        where TContentType : ContentType
    {
        /// <summary>
        /// Gives the query as an integer id when the whole string parses, otherwise 0, plus the
        /// phrase with regex escapes undone (as typed when it cannot be unescaped). A null query
        /// gives 0 and an empty phrase. For example, "1234" gives 1234 and "1234", while "news"
        /// gives 0 and "news".
        /// </summary>
        private static void ParseContentIdAndUnescapeSpecialChars(string query, out int convertedInt, out string newQuery)
        {
            convertedInt = 0;
            newQuery = "";
            if (query != null)
            {
                if (!int.TryParse(query, out convertedInt))
                {
                    convertedInt = 0;
                }
                try
                {
                    newQuery = Regex.Unescape(query);
                }
                catch (ArgumentException)
                {
                    newQuery = query;
                }
            }
        }

        private readonly EPiServer.Applications.IApplicationResolver _applicationResolver;
        private readonly UIDescriptorRegistry _uiDescriptorRegistry;
        private readonly EditUrlResolver _editUrlResolver;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentRepository _contentRepository;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IGraphQLClientFactory _graphQLClientFactory;
        private readonly IContentLoader _contentLoader;

        protected abstract string IconCssClass { get; }
        public abstract string Area { get; }
        public abstract string Category { get; }

        protected ContentSearchProviderBase(
            LocalizationService localizationService,
            EPiServer.Applications.IApplicationResolver applicationResolver,
            IContentTypeRepository contentTypeRepository,
            UIDescriptorRegistry uiDescriptorRegistry,
            EditUrlResolver editUrlResolver,
            IContentRepository contentRepository,
            IHttpContextAccessor contextAccessor,
            IGraphQLClientFactory graphQLClientFactory,
            IContentLoader contentLoader)
        {
            ArgumentNullException.ThrowIfNull(localizationService, nameof(localizationService));
            ArgumentNullException.ThrowIfNull(applicationResolver, nameof(applicationResolver));
            ArgumentNullException.ThrowIfNull(uiDescriptorRegistry, nameof(uiDescriptorRegistry));
            ArgumentNullException.ThrowIfNull(contentTypeRepository, nameof(contentTypeRepository));

            LocalizationService = localizationService;
            _applicationResolver = applicationResolver;
            _uiDescriptorRegistry = uiDescriptorRegistry;
            _editUrlResolver = editUrlResolver;
            _contentTypeRepository = contentTypeRepository;
            _contentRepository = contentRepository;
            _contextAccessor = contextAccessor;
            _graphQLClientFactory = graphQLClientFactory;
            _contentLoader = contentLoader;

            // This is the default edit link builder, and the public EditPath setter can replace
            // it. It ignores its contentLink argument and reads the link from the content itself.
            // It returns an empty string when no EditUrlResolver was supplied.
            EditPath = delegate (TContentData contentData, ContentReference contentLink, string languageName)
            {
                if (_editUrlResolver == null)
                {
                    return string.Empty;
                }

                EditUrlArguments arguments = new EditUrlArguments();
                if (!string.IsNullOrWhiteSpace(languageName))
                {
                    // GetCultureInfo throws for a name it does not know, so a non-blank
                    // languageName must be a valid culture name.
                    arguments.Language = CultureInfo.GetCultureInfo(languageName);
                }

                return _editUrlResolver.GetEditViewUrl(((IContent)contentData).ContentLink, arguments).ToString();
            };
        }

        protected virtual string ContentType => string.Empty;

        protected virtual string ToolTipResourceKeyBase => string.Empty;

        protected virtual string ToolTipContentTypeNameResourceKey => string.Empty;

        public Func<TContentData, ContentReference, string, string> EditPath { get; set; }

        /// <summary>
        /// The value is the same for every subclass, so all providers built on this base share one
        /// sort position.
        /// </summary>
        public int SortOrder => 100;

        protected LocalizationService LocalizationService { get; }

        /// <summary>
        /// The query is sent once. Hits are resolved to references, loaded as TContentData in the
        /// hit's language, turned into results and deduplicated by content id.
        /// </summary>
        public virtual IEnumerable<SearchResult> Search(Query query)
        {
            IGraphQLClient client = _graphQLClientFactory.CreateClient();

            // NEUTRAL is always sent so that items stored without a language are matched alongside
            // localized ones.
            var cmsLocales = new[] { "NEUTRAL" };

            // The invariant branch is skipped and hyphens become underscores. For example,
            // branches en, sv and pt-BR give en, sv and pt_BR.
            var cultureLocales = _contentRepository.ListLanguageBranches()
                .Where(c => !CultureInfo.InvariantCulture.Equals(c))
                .Select(s => s.Name.Replace("-", "_")).ToArray();

            // Union drops repeats, so the example above becomes NEUTRAL, en, sv, pt_BR.
            var locales = cmsLocales.Union(cultureLocales).ToArray();

            ParseContentIdAndUnescapeSpecialChars(query.SearchQuery, out int convertedInt, out string newQuery);

            Guid contentGuid = Guid.Empty;
            // Only a positive number that names existing content adds an id match. Its Guid goes
            // into searchId, so the query's key clause can return that item even when the phrase
            // matches nothing else. The master language is enough because the Guid is shared by
            // the item's language versions.
            if (convertedInt > 0 && _contentRepository.TryGet<IContent>(new ContentReference(convertedInt), new LoaderOptions { LanguageLoaderOption.MasterLanguage() }, out IContent content) && content != null)
            {
                contentGuid = content.ContentGuid;
            }

            // The limit of 20 caps hits before filtering by kind and deduplication, so fewer than
            // 20 results can come back.
            var variables = new { limit = ContentSearchProviderConstants.GraphQlLimit, locale = locales, searchPhrase = newQuery, searchId = contentGuid.ToString("N") };
            var customRequestHeaders = CreateCustomRequestHeaders();
            string json = client.Query(BuildGraphQlQuery(), variables, customRequestHeaders);
            // A null or partial reply leaves the result or its inner parts null, which the check
            // below turns into an empty sequence.
            SearchResponse result = JsonSerializer.Deserialize<SearchResponse>(json);

            // A hit maps to EmptyReference when its key is blank, is not a Guid or cannot be
            // loaded. Its language comes from the hit's locale, or is the invariant culture when
            // the locale is absent.
            IEnumerable<ContentInLanguageReference> searchResults = result?.Data?.Content?.Items == null ?
                Array.Empty<ContentInLanguageReference>() :
                result.Data.Content.Items.Select(item => new ContentInLanguageReference
                {
                    ContentLink = !string.IsNullOrWhiteSpace(item.Meta.ContentGuid) && Guid.TryParse(item.Meta.ContentGuid, out var g) && _contentLoader.TryGet<IContent>(g, new LoaderOptions { LanguageLoaderOption.MasterLanguage() }, out IContent returnedContent) && returnedContent != null ? returnedContent.ContentLink : ContentReference.EmptyReference,
                    Language = string.IsNullOrEmpty(item.Meta?.Language) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(item.Meta.Language),
                });

            // Each reference is loaded in the hit's language as TContentData. A failed load,
            // including EmptyReference and content of another kind, yields null and is dropped by
            // OfType. DistinctBy on Id keeps the first, highest ranked result when one item is hit
            // in several locales.
            return searchResults
                .Select(res => _contentRepository.TryGet(res.ContentLink, res.Language, out TContentData contentData) ? CreateSearchResult(contentData) : null)
                .ToList().OfType<SearchResult>()
                .DistinctBy(res => res.Metadata["Id"]);
        }

        /// <summary>
        /// Tells the index who is asking by sending the distinct role claim values and the first
        /// name claim, or an empty name. The claim types start as the standard role and name types
        /// and are replaced by those of the current ClaimsIdentity. With no HTTP context, both the
        /// roles and the name are empty.
        /// </summary>
        private Dictionary<string, string> CreateCustomRequestHeaders()
        {
            string roleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
            string nameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
            
            if (_contextAccessor.HttpContext?.User.Identity is System.Security.Claims.ClaimsIdentity identity)
            {
                roleClaimType = identity.RoleClaimType;
                nameClaimType = identity.NameClaimType;
            }

            var userClaims = _contextAccessor.HttpContext?.User.Claims ?? Enumerable.Empty<System.Security.Claims.Claim>();

            var claims = userClaims
                .Where(c => c.Type == roleClaimType)
                .Select(c => c.Value)
                .Distinct();

            var username = userClaims
                .Where(c => c.Type == nameClaimType)
                .Select(c => c.Value)
                .FirstOrDefault() ?? string.Empty;

            return GetAuthRequestHeaders.GetCustomRequestHeaders(username, claims);
        }

        /// <summary>
        /// Hits are ordered by relevance, then display name. A hit matches if any branch holds: the
        /// display name contains or starts with the phrase (boosted), the type matches the phrase,
        /// the full text contains it, or the key equals searchId. The aliases Name, ContentGuid and
        /// Language must keep matching ContentMetadata's property names for deserialization to fill
        /// them.
        /// </summary>
        private static string BuildGraphQlQuery()
        {
            return @"query SearchProvider(
                    $limit: Int
                    $locale: [Locales!]
                    $searchPhrase: String
                    $searchId: String
                ){
                    _Content(
                        orderBy: {
                          _ranking: RELEVANCE,
                          _metadata: {
                            displayName: ASC
                          }
                        }
                        locale: $locale
                        limit: $limit
                        where: {
                            _or: [
                                { _metadata: { displayName: { boost: 10, contains: $searchPhrase, synonyms: [ONE, TWO] } } }
                                { _metadata: { displayName: { boost: 10, startsWith: $searchPhrase, synonyms: [ONE, TWO] } } }
                                { _metadata: { types: { like: ""%${searchPhrase}%"" } } }
                                { _fulltext: { contains: $searchPhrase, synonyms: [ONE, TWO] } }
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
        }

        /// <summary>
        /// onCurrentHost turns false only when the content's routable application has a URL that
        /// differs from the context application's, including when the context has no routable
        /// application. Content without a routable application with a URL counts as being on the
        /// current host.
        /// </summary>
        private string GetEditUrl(TContentData contentData, out bool onCurrentHost)
        {
            var contentLink = ((IContent)contentData).ContentLink;
            var languageName = string.Empty;
            if (contentData is ILocalizable localizable)
            {
                languageName = localizable.Language.Name;
            }

            string path = EditPath(contentData, contentLink, languageName);

            onCurrentHost = true;
            var contentApp = _applicationResolver.GetByContent(contentLink, true) as EPiServer.Applications.IRoutableApplication;
            var contextApp = _applicationResolver.GetByContext() as EPiServer.Applications.IRoutableApplication;
            if (contentApp?.Url != null)
            {
                if (contentApp.Url != contextApp?.Url)
                {
                    onCurrentHost = false;
                }
            }

            return path;
        }

        /// <summary>
        /// Throws when the item is not IContent. The name is HTML-encoded, and Id holds the content
        /// reference string that Search uses to drop duplicates.
        /// </summary>
        private EPiServer.Shell.Search.SearchResult CreateSearchResult(TContentData contentData)
        {
            ArgumentNullException.ThrowIfNull(contentData, nameof(contentData));
            if (contentData is not IContent content)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Argument {0} must implement interface EPiServer.Core.IContent", nameof(contentData)));
            }

            IChangeTrackable changeTracking = contentData as IChangeTrackable;
            // The as-cast yields null when the loaded type is not a TContentType, and
            // CreateToolTip then writes an empty type name.
            var contentType = _contentTypeRepository.Load(content.ContentTypeID) as TContentType;

            var locale = string.Empty;
            var nativeName = string.Empty;
            if (contentData is ILocalizable localizable)
            {
                locale = localizable.Language != null ? localizable.Language.Name : string.Empty;
                nativeName = localizable.Language != null ? localizable.Language.NativeName : string.Empty;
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
                ["LanguageBranch"] = locale,
                ["TypeId"] = content.ContentTypeID.ToString(CultureInfo.InvariantCulture)
            },
                Language = nativeName,
            };

            CreateToolTip(content, changeTracking, result, contentType);

            return result;
        }

        /// <summary>
        /// Adds nothing unless ToolTipResourceKeyBase is set. Labels are looked up under that base,
        /// so with the page base the id label comes from /shell/cms/search/pages/tooltip/id.
        /// Changed and created dates are added only for change-trackable content, formatted in the
        /// current culture. The type name is added only when a type-name key is set.
        /// </summary>
        private void CreateToolTip(IContent content, IChangeTrackable changeTracking, SearchResult result, TContentType contentType)
        {
            if (!string.IsNullOrEmpty(ToolTipResourceKeyBase))
            {
                var idTooltip = string.Format(CultureInfo.InvariantCulture, "{0}/id", ToolTipResourceKeyBase);
                var idTooltipElement = new EPiServer.Shell.Web.Mvc.Html.ToolTipElement(LocalizationService.GetString(idTooltip), content.ContentLink.ToString());
                result.ToolTipElements.Add(idTooltipElement);

                if (changeTracking != null)
                {
                    var changedTooltip = string.Format(CultureInfo.InvariantCulture, "{0}/changed", ToolTipResourceKeyBase);
                    var changedTooltipElement = new EPiServer.Shell.Web.Mvc.Html.ToolTipElement(LocalizationService.GetString(changedTooltip), changeTracking.Changed.ToString(CultureInfo.CurrentCulture));
                    result.ToolTipElements.Add(changedTooltipElement);
                    var createdTooltip = string.Format(CultureInfo.InvariantCulture, "{0}/created", ToolTipResourceKeyBase);
                    var createdTooltipElement = new EPiServer.Shell.Web.Mvc.Html.ToolTipElement(LocalizationService.GetString(createdTooltip), changeTracking.Created.ToString(CultureInfo.CurrentCulture));
                    result.ToolTipElements.Add(createdTooltipElement);
                }

                if (!string.IsNullOrEmpty(ToolTipContentTypeNameResourceKey))
                {
                    var typeTooltip = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", ToolTipResourceKeyBase, ToolTipContentTypeNameResourceKey);
                    var typeTooltipElement = new EPiServer.Shell.Web.Mvc.Html.ToolTipElement(LocalizationService.GetString(typeTooltip),
                        contentType != null ? HttpUtility.HtmlEncode(EPiServer.Framework.Localization.LocalizationService.Current.GetContentTypeName(contentType)) : string.Empty);
                    result.ToolTipElements.Add(typeTooltipElement);
                }
            }
        }
    }

    /// <summary>
    /// Pairs a resolved content reference with the language taken from the hit, for Search to load.
    /// </summary>
    [DebuggerDisplay("Id={ContentLink},Loc={Language.Name}")]
    internal class ContentInLanguageReference
    {
        public ContentReference ContentLink { get; set; }

        public CultureInfo Language { get; set; }
    }

    /// <summary>
    /// Wraps the _metadata object of each hit.
    /// </summary>
    [DebuggerDisplay("Name={Meta.Name},Loc={Meta.Language},Id={Meta.ContentGuid}")]
    internal class Item
    {
        [JsonPropertyName("_metadata")]
        public ContentMetadata Meta { get; set; }
    }
    /// <summary>
    /// Property names match the aliases in the GraphQL query. The __typename and ContentType fields
    /// the query also returns have no property here and are skipped when reading.
    /// </summary>
    internal class ContentMetadata
    {
        public string Name { get; set; }
        public string Language { get; set; }
        public string ContentGuid { get; set; }
    }
    /// <summary>
    /// Items starts as an empty list, but a reply with an explicit null items value sets it to
    /// null, which Search checks for.
    /// </summary>
    internal class ContentData
    {
        [JsonPropertyName("items")]
        public List<Item> Items { get; set; } = new();
    }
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
}
