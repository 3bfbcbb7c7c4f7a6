/*
 * Decides whether a piece of CMS content, a content type's model type, or a content schema should
 * be sent to the index. ShouldIndex runs its checks in order: null content, a fixed set of
 * excluded content GUIDs, exclusion of the type by GraphConventionStore, a role entry granting
 * read access to SearchIndexerRole, and, outside full indexing, whether an asset's owning content
 * can still be found through the permanent link mapper. Both ShouldIndex and
 * ShouldIndexContentSchema route type decisions through ShouldIndexType, so a type with no model
 * type counts as indexable. Abandoned assets are logged through a logger extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Web;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Evaluations;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;

namespace Dalnonix.Graph.Cms.Conventions
{
    internal sealed class GraphConventionEvaluator : IIndexingEvaluator
    {
        private static readonly Guid RootPage = new Guid("43f936c99b234ea397b261c538ad07c9");
        private static readonly Guid RecycleBin = new Guid("2f40ba47f4fc47aea2440b909d4cf988");
        private static readonly Guid GlobalAssets = new Guid("e56f85d0e8334e02976a2d11fe4d598c");
        private static readonly Guid ContentAssets = new Guid("99d5752961f247c080c0f91eca6af1ac");
        private static readonly Guid Blueprints = new Guid("02b151407e694ac7a7ef838cf1908458");

        /// <summary>
        /// This set is used twice: in ShouldIndex to reject the content itself, and in
        /// IsNotAbandonedAsset to stop the ancestor walk when it reaches one of these items.
        /// </summary>
        private static readonly HashSet<Guid> NonIndexableContent = new HashSet<Guid>
        {
            RootPage,
            RecycleBin,
            GlobalAssets,
            ContentAssets,
            Blueprints
        };

        private readonly IContentLoader _contentLoader;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly GraphConventionStore _conventionStore;
        private readonly IPermanentLinkMapper _permanentLinkMapper;
        private readonly IGraphSynchronizationContextAccessor _synchronizationContextAccessor;
        private readonly ILogger<GraphConventionEvaluator> _logger;

        public GraphConventionEvaluator(IContentLoader contentLoader,
            IContentTypeRepository contentTypeRepository,
            GraphConventionStore conventionStore,
            IPermanentLinkMapper permanentLinkMapper,
            IGraphSynchronizationContextAccessor synchronizationContextAccessor,
            ILogger<GraphConventionEvaluator> logger)
        {
            _contentLoader = contentLoader;
            _contentTypeRepository = contentTypeRepository;
            _conventionStore = conventionStore;
            _permanentLinkMapper = permanentLinkMapper;
            _synchronizationContextAccessor = synchronizationContextAccessor;
            _logger = logger;
        }

        public bool ShouldIndex(IContent content)
        {
            if (content is null)
            {
                return false;
            }

            if (NonIndexableContent.Contains(content.ContentGuid))
            {
                return false;
            }

            // contentType may be null, and the null-conditional then passes a null model type,
            // which ShouldIndexType treats as indexable.
            var contentType = _contentTypeRepository.Load(content.ContentTypeID);

            if (!ShouldIndexType(contentType?.ModelType))
            {
                return false;
            }

            if (!HasSearchIndexerReadAccess(content))
            {
                return false;
            }

            // This check runs last, so the ancestor walk and its loader calls happen only for
            // content that has passed the cheaper checks.
            return IsNotAbandonedAsset(content);
        }

        /// <summary>
        /// Returns true for a null model type; otherwise it returns false exactly when the
        /// convention store excludes the type.
        /// </summary>
        public bool ShouldIndexType(Type modelType)
        {
            if (modelType is null)
            {
                return true;
            }

            return _conventionStore.ShouldExcludeContentType(modelType) == false;
        }

        public bool ShouldIndexContentSchema(ContentSchema contentSchema)
        {
            var contentType = _contentTypeRepository.Load(contentSchema.Name);

            return ShouldIndexType(contentType?.ModelType);
        }

        /// <summary>
        /// Content that is not IContentSecurable has no descriptor to inspect and is indexed.
        /// Otherwise at least one role entry must match SearchIndexerRole.RoleName, ignoring case,
        /// and include Read.
        /// </summary>
        static bool HasSearchIndexerReadAccess(IContent content)
        {
            if (content is not IContentSecurable securable)
            {
                return true;
            }

            var descriptor = securable.GetContentSecurityDescriptor();

            return descriptor.Entries.Any(e =>
                e.EntityType == SecurityEntityType.Role &&
                string.Equals(e.Name, SearchIndexerRole.RoleName, StringComparison.OrdinalIgnoreCase) &&
                e.Access.HasFlag(AccessLevel.Read));
        }

        private bool IsNotAbandonedAsset(IContent content)
        {
            // During a full indexing run every asset is accepted without walking its ancestors.
            if (_synchronizationContextAccessor.Context is FullIndexingGraphSynchronizationContext)
            {
                return true;
            }

            var parentLink = content.ParentLink;

            // Walks up from the parent toward the root, and the first ContentAssetFolder found
            // decides the result.
            while (!ContentReference.IsNullOrEmpty(parentLink))
            {
                if (!_contentLoader.TryGet<IContent>(parentLink, CultureInfo.InvariantCulture, out var parent))
                {
                    // Can't verify asset ownership without an ancestor to inspect, so index it.
                    return true;
                }

                if (parent is ContentAssetFolder folder)
                {
                    // An empty owner GUID, or one the mapper cannot find, marks the asset as
                    // abandoned, so it is logged and skipped.
                    if (folder.ContentOwnerID != Guid.Empty &&
                        _permanentLinkMapper.Find(folder.ContentOwnerID) is not null)
                    {
                        return true;
                    }

                    _logger.AbandonedAsset(content.Name, content.ContentGuid);
                    return false;
                }

                // Reaching one of the excluded items, such as GlobalAssets, before any asset
                // folder means the content does not sit in a per-item asset folder, so it is kept.
                if (NonIndexableContent.Contains(parent.ContentGuid))
                {
                    return true;
                }

                parentLink = parent.ParentLink;
            }

            // An empty parent link ends the walk with no asset folder found.
            return true;
        }
    }

    internal static partial class GraphConventionEvaluatorExtensions
    {
        /// <summary>
        /// The logging source generator supplies the body of this partial method, and the event id
        /// and Information level are fixed here.
        /// </summary>
        [LoggerMessage(1259659057, LogLevel.Information,
            "Skipped index content '{name}' with key '{key}' since it is in abandoned asset folder")]
        public static partial void AbandonedAsset(this ILogger<GraphConventionEvaluator> logger, string name, Guid key);
    }
}
