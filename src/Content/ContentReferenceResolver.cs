/*
 * Finds the content references a synchronization run must send to the index: a lazy walk from a
 * root, the versions of given items with language fallbacks, and the items that point at an item
 * through content areas or links. Descendants starts the walk, and DescendantsCore and
 * SelfAndDescendants then call each other down the tree. In a full indexing run, orphaned asset
 * folders are pruned in batches. In other runs, each item's own asset folder is walked in
 * addition. The referencing methods pass owners, level by level, into Versions. Language lists are
 * cached on the current synchronization context when there is one.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.Evaluations;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalnonix.Graph.Cms.Content
{
    /// <summary>
    /// Most public methods are lazy iterators, so each repository call runs only when that part of
    /// the result is enumerated. ReferencingContent and ReferencingContentToDescendants are the
    /// exception: they run all their queries before returning.
    /// </summary>
    internal class ContentReferenceResolver : IContentReferenceResolver
    {
        private readonly IContentRepository _contentRepository;

        private readonly IContentVersionRepository _contentVersionRepository;

        private readonly IContentLanguageSettingsHandler _languageSettingsHandler;

        private readonly IPropertyDefinitionRepository _propertyDefinitionRepository;

        private readonly IContentProviderManager _contentProviderManager;

        private readonly IContentLoader _contentLoader;

        private readonly IPermanentLinkMapper _permanentLinkMapper;

        private readonly IIndexingEvaluator _indexingEvaluator;

        private readonly ILanguageBranchRepository _languageBranchRepository;

        private readonly LanguageBranchProvider _languageBranchProvider;

        private readonly IGraphSynchronizationContextAccessor _contextAccessor;

        private readonly GraphCmsOptions _options;

        private readonly ContentAssetHelper _contentAssetHelper;

        /// <summary>
        /// Orphan checks batch this many siblings per loader and link-mapper call. For example, 250
        /// children under one parent give chunks of 100, 100 and 50, so three lookups are made.
        /// </summary>
        internal const int AssetFolderChunkSize = 100;

        public ContentReferenceResolver(
            IContentRepository contentRepository,
            IContentVersionRepository contentVersionRepository,
            IContentLanguageSettingsHandler languageSettingsHandler,
            IPropertyDefinitionRepository propertyDefinitionRepository,
            IContentProviderManager contentProviderManager,
            IContentLoader contentLoader,
            IPermanentLinkMapper permanentLinkMapper,
            IIndexingEvaluator indexingEvaluator,
            ILanguageBranchRepository languageBranchRepository,
            LanguageBranchProvider languageBranchProvider,
            IGraphSynchronizationContextAccessor contextAccessor,
            IOptions<GraphCmsOptions> options,
            ContentAssetHelper contentAssetHelper)
        {
            _contentRepository = contentRepository;
            _contentVersionRepository = contentVersionRepository;
            _languageSettingsHandler = languageSettingsHandler;
            _propertyDefinitionRepository = propertyDefinitionRepository;
            _contentProviderManager = contentProviderManager;
            _contentLoader = contentLoader;
            _permanentLinkMapper = permanentLinkMapper;
            _indexingEvaluator = indexingEvaluator;
            _languageBranchRepository = languageBranchRepository;
            _languageBranchProvider = languageBranchProvider;
            _contextAccessor = contextAccessor;
            // Options are read once here, so every later call in this instance sees the same
            // settings.
            _options = options.Value;
            _contentAssetHelper = contentAssetHelper;
        }

        public IEnumerable<ContentReference> Descendants(ContentReference root)
        {
            // The root is yielded without the type check that SelfAndDescendants applies to every
            // other item.
            yield return root;

            // Pruning happens only in a full indexing run. There the walk reaches asset folders as
            // ordinary children, so their owners can be checked in bulk.
            var pruneOrphanedAssetFolders = _contextAccessor.Context is FullIndexingGraphSynchronizationContext;

            foreach (var contentReference in DescendantsCore(root, pruneOrphanedAssetFolders))
            {
                yield return contentReference;
            }

            // Outside a full run, asset folders are not pruned. The root's own asset contents are
            // fetched directly instead.
            if (!pruneOrphanedAssetFolders)
            {
                foreach (var contentReference in OwnedAssetDescendants(root))
                {
                    yield return contentReference;
                }
            }
        }

        /// <summary>
        /// Every step of the walk gets its children only through this method, so a subclass that
        /// overrides it changes the whole tree that is seen. The provider is chosen per parent, so
        /// children served by different content providers are still found.
        /// </summary>
        internal virtual IList<GetChildrenReferenceResult> GetChildren(ContentReference parent)
        {
            return _contentProviderManager
                .ProviderMap
                .GetProvider(parent)
                .GetChildrenReferences<IContent>(parent, null, -1, -1);
        }

        /// <summary>
        /// This is not an iterator, so GetChildren runs as soon as the enclosing iterator reaches
        /// this call. Recursion into each child stays deferred through SelectMany.
        /// </summary>
        private IEnumerable<ContentReference> DescendantsCore(ContentReference parent, bool pruneOrphanedAssetFolders)
        {
            var children = GetChildren(parent);

            // A single asset folder among the children sends the whole sibling list through the
            // chunked orphan filter. Non-folder siblings in that list are still walked normally.
            if (pruneOrphanedAssetFolders && children.Any(IsAssetFolder))
            {
                return AssetRootDescendants(children);
            }

            return children.SelectMany(child => SelfAndDescendants(child, pruneOrphanedAssetFolders));
        }

        /// <summary>
        /// An orphaned folder is skipped together with its entire subtree. Kept siblings are walked
        /// with pruning still on, unless they are asset folders themselves. A folder's own contents
        /// are walked with pruning off.
        /// </summary>
        private IEnumerable<ContentReference> AssetRootDescendants(IList<GetChildrenReferenceResult> children)
        {
            foreach (var chunk in children.Chunk(AssetFolderChunkSize))
            {
                var orphanedAssetFolders = FindOrphanedAssetFolders(chunk);

                foreach (var child in chunk)
                {
                    if (!orphanedAssetFolders.Contains(child.ContentLink))
                    {
                        var descendantsMayContainAssetFolders = !IsAssetFolder(child);

                        foreach (var contentReference in SelfAndDescendants(child, descendantsMayContainAssetFolders))
                        {
                            yield return contentReference;
                        }
                    }
                }
            }
        }

        private IEnumerable<ContentReference> SelfAndDescendants(GetChildrenReferenceResult child, bool pruneOrphanedAssetFolders)
        {
            // The type check only decides whether the item itself is yielded. Its children are
            // walked either way, so an item of a non-indexed type does not hide indexable
            // descendants.
            if (_indexingEvaluator.ShouldIndexType(child.ModelType))
            {
                yield return child.ContentLink;
            }

            foreach (var contentReference in DescendantsCore(child.ContentLink, pruneOrphanedAssetFolders))
            {
                yield return contentReference;
            }

            // Owned assets are added only when this branch is not pruning and the run is not a
            // full one. In a full run the folders are reached through the walk, and fetching them
            // here would yield them twice.
            if (!pruneOrphanedAssetFolders && _contextAccessor.Context is not FullIndexingGraphSynchronizationContext)
            {
                foreach (var contentReference in OwnedAssetDescendants(child.ContentLink))
                {
                    yield return contentReference;
                }
            }
        }

        private IEnumerable<ContentReference> OwnedAssetDescendants(ContentReference contentLink)
        {
            // A null result means the item has no asset folder, and nothing is yielded. When a
            // folder exists, the folder itself is not yielded, only what lies below it.
            var assetFolder = _contentAssetHelper.GetAssetFolder(contentLink);
            if (assetFolder == null)
            {
                yield break;
            }

            foreach (var contentReference in DescendantsCore(assetFolder.ContentLink, false))
            {
                yield return contentReference;
            }
        }

        private static bool IsAssetFolder(GetChildrenReferenceResult child)
        {
            // IsAssignableFrom makes subclasses of ContentAssetFolder count as asset folders too.
            return typeof(ContentAssetFolder).IsAssignableFrom(child.ModelType);
        }

        /// <summary>
        /// Returns the asset folders among the given children whose owning item no longer resolves.
        /// For example, take folders owned by A, by B and with an empty owner, where the mapper
        /// finds only A. Then the folders of B and of the empty owner come back as orphans.
        /// </summary>
        private HashSet<ContentReference> FindOrphanedAssetFolders(GetChildrenReferenceResult[] children)
        {
            var assetFolders = children
                .Where(IsAssetFolder)
                .Select(child => child.ContentLink)
                .ToList();

            if (assetFolders.Count == 0)
            {
                return [];
            }

            // Items the loader does not return as ContentAssetFolder never enter the result. The
            // walk therefore keeps them.
            var contentAssetFolders = _contentLoader
                .GetItems(assetFolders, CultureInfo.InvariantCulture)
                .OfType<ContentAssetFolder>()
                .ToList();

            // Empty owner IDs are left out of the lookup. A folder without an owner can therefore
            // never match an existing owner, and it is treated as orphaned.
            var assetFolderOwners = contentAssetFolders
                .Select(folder => folder.ContentOwnerID)
                .Where(owner => owner != Guid.Empty)
                .Distinct();

            var existingOwners = _permanentLinkMapper
                .Find(assetFolderOwners)
                .Select(map => map.Guid)
                .ToHashSet();

            // The set ignores the version part of each reference, so the Contains check in
            // AssetRootDescendants matches a child link whatever its work ID.
            return contentAssetFolders
                .Where(folder => !existingOwners.Contains(folder.ContentOwnerID))
                .Select(folder => folder.ContentLink)
                .ToHashSet(ContentReferenceComparer.IgnoreVersion);
        }

        /// <summary>
        /// One version query covers all the references. Results are then yielded per reference in
        /// input order. Indexing an ILookup with a missing key gives an empty sequence, so an item
        /// with no stored versions adds nothing of its own.
        /// </summary>
        public IEnumerable<IndexableContentReference> Versions(IReadOnlyCollection<ContentReference> contentReferences)
        {
            var versions = ListVersions(contentReferences);

            foreach (var contentReference in contentReferences)
            {
                foreach (var version in MatchingVersions(contentReference, versions[contentReference], null))
                {
                    yield return version;
                }
            }
        }

        /// <summary>
        /// The predicate filters only the item's own versions. Fallback-language references are
        /// still yielded whatever the predicate says.
        /// </summary>
        public IEnumerable<IndexableContentReference> MatchingVersions(
            ContentReference contentReference,
            Predicate<ContentVersion> match = null)
        {
            var versions = ListVersions([contentReference]);

            foreach (var version in MatchingVersions(contentReference, versions[contentReference], match))
            {
                yield return version;
            }
        }

        private ILookup<ContentReference, ContentVersion> ListVersions(IReadOnlyCollection<ContentReference> contentReferences)
        {
            // The configured synchronization mode decides which version statuses are listed, so
            // draft or other non-published versions are included only if that mode asks for them.
            var versions = _contentVersionRepository.List(new BatchVersionFilter
            {
                ContentLinks = contentReferences,
                Statuses = _options.ContentVersionSynchronizationMode.ToStatuses()
            });

            // Grouping ignores the version part, so versions such as 5_12 and 5_13 both fall under
            // the key 5 that the caller passed in.
            return versions.ToLookup(version => version.ContentLink, ContentReferenceComparer.IgnoreVersion);
        }

        private IEnumerable<IndexableContentReference> MatchingVersions(
            ContentReference contentReference,
            IEnumerable<ContentVersion> versions,
            Predicate<ContentVersion> match)
        {
            // When the item has no language settings, EnabledLanguageSettings returns null and the
            // evaluator is built from that.
            var fallbackLanguageEvaluator = new FallbackLanguageEvaluator(EnabledLanguageSettings(contentReference));

            if (!fallbackLanguageEvaluator.HasFallbackSettings())
            {
                foreach (var version in versions)
                {
                    if (match?.Invoke(version) ?? true)
                    {
                        yield return version.ContentLink;
                    }
                }
            }
            else
            {
                // Every published version is registered before the predicate is checked. Fallback
                // languages are therefore computed from all published versions, even those the
                // predicate rejects.
                foreach (var version in versions)
                {
                    if (version.Status == VersionStatus.Published)
                    {
                        fallbackLanguageEvaluator.SetAsPublished(version);
                    }

                    if (match?.Invoke(version) ?? true)
                    {
                        yield return version.ContentLink;
                    }
                }

                // Fallback references come only after all versions have been enumerated, because
                // the evaluator has by then seen every published version.
                foreach (var publishedContentLanguage in fallbackLanguageEvaluator.GetFallbackLanguages())
                {
                    yield return publishedContentLanguage;
                }
            }
        }

        public IEnumerable<IndexableContentReference> VersionsAndReferencingContent(ContentReference contentReference)
        {
            foreach (var item in MatchingVersions(contentReference))
            {
                yield return item;
            }

            // Content-area owners are followed only when the option is on, and to the configured
            // depth.
            if (_options.IndexReferencingContent)
            {
                foreach (var item in ReferencingContent(
                    contentReference,
                    ReferencingPropertyTypes.Content,
                    _options.MaxLevelsOfReferencingContent))
                {
                    yield return item;
                }
            }
        }

        public IEnumerable<IndexableContentReference> VersionsAndLinkingContent(ContentReference contentReference)
        {
            foreach (var item in MatchingVersions(contentReference))
            {
                yield return item;
            }

            // Link references are always followed, and only one level deep. AddReferencingOwners
            // stops link-only walks after the first level anyway.
            foreach (var item in ReferencingContent(contentReference, ReferencingPropertyTypes.Link, 1))
            {
                yield return item;
            }
        }

        public IEnumerable<IndexableContentReference> ReferencingContentToDescendants(
            ContentReference root,
            ReferencingPropertyTypes propertyType,
            int maxLevels)
        {
            var references = new HashSet<IndexableContentReference>();
            var visitedOwners = new HashSet<ContentReference>();

            // The second argument also gathers references to the root's descendants. The filter
            // then drops references to the root itself, ignoring work IDs, so only owners of
            // descendants remain.
            var descendantOwners = _contentRepository
                .GetReferencesToContent(root, true)
                .Where(item => !root.CompareToIgnoreWorkID(item.ReferencedID) && MatchesPropertyType(item, propertyType))
                .Select(item => item.OwnerID);

            AddReferencingOwners(descendantOwners, references, visitedOwners, propertyType, maxLevels);

            return references;
        }

        public IEnumerable<IndexableContentReference> ReferencingContent(
            ContentReference contentReference,
            ReferencingPropertyTypes propertyType,
            int maxLevels)
        {
            return ReferencingContent([contentReference], propertyType, maxLevels);
        }

        public IEnumerable<IndexableContentReference> ReferencingContent(
            IEnumerable<ContentReference> contentReferences,
            ReferencingPropertyTypes propertyType,
            int maxLevels)
        {
            // Both sets are shared across every input reference. An owner that references several
            // of the inputs is expanded only once, and duplicate versions collapse.
            var references = new HashSet<IndexableContentReference>();
            var visitedOwners = new HashSet<ContentReference>();

            AddReferencingOwners(
                contentReferences.SelectMany(c => ReferencingOwners(c, propertyType)),
                references,
                visitedOwners,
                propertyType,
                maxLevels);

            return references;
        }

        /// <summary>
        /// Only direct references to this one item are listed, without its descendants.
        /// </summary>
        private IEnumerable<ContentReference> ReferencingOwners(ContentReference contentReference, ReferencingPropertyTypes propertyType)
        {
            return _contentRepository
                .GetReferencesToContent(contentReference, false)
                .Where(item => MatchesPropertyType(item, propertyType))
                .Select(item => item.OwnerID);
        }

        private void AddReferencingOwners(
            IEnumerable<ContentReference> owners,
            HashSet<IndexableContentReference> references,
            HashSet<ContentReference> visitedOwners,
            ReferencingPropertyTypes propertyType,
            int maxLevels)
        {
            // The Where callback records each owner as visited while it filters. Owners already
            // seen, whether earlier or in the same batch, are dropped, so reference cycles end.
            // ToList forces this to happen once per level.
            var serialOwners = owners.Where(visitedOwners.Add).ToList();

            while (serialOwners.Count > 0)
            {
                foreach (var item in Versions(serialOwners))
                {
                    references.Add(item);
                }

                // Link references are never followed past the first level, whatever maxLevels is.
                if (!propertyType.HasFlag(ReferencingPropertyTypes.Content))
                {
                    break;
                }

                // The depth check runs after a level has been added, so the first level is always
                // included, even when maxLevels is 0 or less. With maxLevels 2, the owners and the
                // owners of those owners are added, and the decrement to 0 then stops the walk.
                if (--maxLevels < 1)
                {
                    break;
                }

                serialOwners = serialOwners
                    .SelectMany(c => ReferencingOwners(c, propertyType))
                    .Where(visitedOwners.Add)
                    .ToList();
            }
        }

        private bool MatchesPropertyType(
            ReferenceInformation referenceInformation,
            ReferencingPropertyTypes propertyTypes)
        {
            // When the property definition can be loaded, its type alone decides the result. A
            // loaded definition of any type not listed below returns false. The ReferenceType
            // switch is used only when there is no definition ID or the definition is not found.
            if (referenceInformation.PropertyDefinitionID != null)
            {
                var propertyDefinition = _propertyDefinitionRepository.Load(referenceInformation.PropertyDefinitionID.Value);

                if (propertyDefinition != null)
                {
                    var type = propertyDefinition.Type.DefinitionType;

                    // Content areas and content-area items count as Content references. Content
                    // references, reference lists, XHTML strings, link items, link collections and
                    // URLs count as Link references.
                    return typeof(PropertyContentArea).IsAssignableFrom(type) && propertyTypes.HasFlag(ReferencingPropertyTypes.Content)
                        || typeof(PropertyContentAreaItem).IsAssignableFrom(type) && propertyTypes.HasFlag(ReferencingPropertyTypes.Content)
                        || typeof(PropertyContentReference).IsAssignableFrom(type) && propertyTypes.HasFlag(ReferencingPropertyTypes.Link)
                        || typeof(PropertyContentReferenceList).IsAssignableFrom(type) && propertyTypes.HasFlag(ReferencingPropertyTypes.Link)
                        || typeof(PropertyXhtmlString).IsAssignableFrom(type) && propertyTypes.HasFlag(ReferencingPropertyTypes.Link)
                        || typeof(PropertyLinkItem).IsAssignableFrom(type) && propertyTypes.HasFlag(ReferencingPropertyTypes.Link)
                        || typeof(PropertyLinkCollection).IsAssignableFrom(type) && propertyTypes.HasFlag(ReferencingPropertyTypes.Link)
                        || typeof(PropertyUrl).IsAssignableFrom(type) && propertyTypes.HasFlag(ReferencingPropertyTypes.Link);
                }
            }

            return referenceInformation.ReferenceType switch
            {
                // Link. One reference type for two property types renamed in the context of CMS 12.
                // `Links` is specifically used to refer to the reference type for `PropertyContentReference`.
                // `PropertyLinkItem` is also included in that. Pre 12, the reference type for `PropertyLinkItem`
                // was `Name`.
                ReferenceType.Links => propertyTypes.HasFlag(ReferencingPropertyTypes.Link), 

                // Asset references are properties of type `PropertyBlock` and `PropertyMedia`
                ReferenceType.Asset => true,

                // Name. Does not appear to be in use anymore, but may be used by extensions.
                ReferenceType.Name => false,

                // Reserved. Not in use.
                ReferenceType.Reserved => false,

                // LinkOrAsset. No instances of this type has been seen. Should be used by `PropertyUrl`,
                // and replaces `Link` in CMS 12 for that purpose. The behavior here is to include all
                // references, to mimic behavior pre CMS 12.
                ReferenceType.LinkOrAsset => true,

                // By default, include all references.
                _ => true
            };
        }

        private HashSet<string> GetEnabledLanguages()
        {
            // With a synchronization context, the enabled languages are computed once and reused
            // from the context. Without one, the repository is queried on every call.
            var context = _contextAccessor.Context;

            return context != null
                ? context.GetOrPopulateEnabledLanguages(ComputeEnabledLanguages)
                : ComputeEnabledLanguages();
        }

        private HashSet<string> ComputeEnabledLanguages()
        {
            // The set ignores case, so a setting stored as "EN" matches an enabled branch "en".
            return _languageBranchRepository
                .ListEnabled()
                .Select(lb => lb.LanguageID)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        private HashSet<string> GetLanguageBranches()
        {
            // Cached per context in the same way as the enabled languages.
            var context = _contextAccessor.Context;

            return context != null
                ? context.GetOrPopulateLanguageBranches(ComputeLanguageBranches)
                : ComputeLanguageBranches();
        }

        private HashSet<string> ComputeLanguageBranches()
        {
            return _languageBranchProvider
                .GetLanguageBranches()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        private IEnumerable<ContentLanguageSetting> EnabledLanguageSettings(ContentReference contentReference)
        {
            // A null result means the item has no language settings, and null is passed on to the
            // evaluator.
            var settings = _languageSettingsHandler.Get(contentReference);

            if (settings == null)
            {
                return null;
            }

            var enabledLanguages = GetEnabledLanguages();
            var enabledSettings = settings
                .Where(s => enabledLanguages.Contains(s.LanguageBranch))
                .ToList();

            // When no enabled setting has a fallback list, the branch list from the provider is
            // never read, and the enabled settings are returned as they are.
            if (!enabledSettings.Any(s => s.LanguageBranchFallback?.Length > 0))
            {
                return enabledSettings;
            }

            var languageBranches = GetLanguageBranches();

            // Settings are further limited to branches the provider reports. This filter is
            // deferred, so it runs when the evaluator enumerates the result.
            return enabledSettings.Where(s => languageBranches.Contains(s.LanguageBranch));
        }
    }
}
