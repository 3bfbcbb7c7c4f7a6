/*
 * Decides whether a content item or a content schema may be indexed by combining three filters
 * read from GraphCmsOptions.Include. The first is an allowed set of content type IDs, made of the
 * configured type names plus all their descendant types. The second is a set of allowed branches:
 * the configured content IDs and everything beneath them. The third is a fixed set of system items
 * excluded by GUID. An Include list that is null or empty turns its filter off, and the options
 * are read on every call, so the allowed type set is rebuilt each time.
 */
using System.Collections.Concurrent;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Configuration;

namespace Dalnonix.Graph.Cms.Evaluations
{
    internal class DefaultIndexingEvaluator : IIndexingEvaluator
    {
        private readonly ContentTypeLoader _contentTypeLoader;
        private readonly IContentLoader _contentLoader;
        private readonly IOptions<GraphCmsOptions> _options;
        private readonly ILogger<DefaultIndexingEvaluator> _logger;

        /// <summary>
        /// The GUIDs are kept as 32 digits without hyphens so they compare directly with
        /// ContentGuid.ToString("N").
        /// </summary>
        private const string RootPage = "43f936c99b234ea397b261c538ad07c9";
        private const string RecycleBin = "2f40ba47f4fc47aea2440b909d4cf988";
        private const string GlobalAssets = "e56f85d0e8334e02976a2d11fe4d598c";
        private const string ContentAssets = "99d5752961f247c080c0f91eca6af1ac";
        private const string Blueprints = "02b151407e694ac7a7ef838cf1908458";

        /// <summary>
        /// Case-insensitive, so an uppercase GUID string still matches.
        /// </summary>
        private static readonly HashSet<string> NoneIndexableContent = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            RootPage,
            RecycleBin,
            GlobalAssets,
            ContentAssets,
            Blueprints
        };
        
        public DefaultIndexingEvaluator(
            ContentTypeLoader contentTypeLoader,
            IContentLoader contentLoader,
            IOptions<GraphCmsOptions> options,
            ILogger<DefaultIndexingEvaluator> logger)
        {
            _contentTypeLoader = contentTypeLoader;
            _contentLoader = contentLoader;
            _options = options;
            _logger = logger;
        }

        /// <summary>
        /// A null item or a disallowed type is rejected before IsUnderAllowedTree, which loads
        /// ancestors and possibly the media owner.
        /// </summary>
        public bool CanIndex(IContent content)
        {
            if (content is null)
            {
                return false;
            }

            if (!IsAllowedContentType(content.ContentTypeID))
            {
                return false;
            }

            if (!IsUnderAllowedTree(content))
            {
                return false;
            }

            // Only the item itself is compared here, so children of these system items pass this
            // check unless another filter stops them.
            return !NoneIndexableContent.Contains(content.ContentGuid.ToString(format: "N"));
        }

        /// <summary>
        /// Returns true when no content types are configured or when no loaded type has the
        /// schema's name; only a schema that matches a known type outside the allowed set is
        /// rejected. Names are compared with ==, so the match is case-sensitive.
        /// </summary>
        public bool CanSyncContentSchema(ContentSchema contentSchema)
        {
            var contentType = HasContentTypeIdConfigued() ? _contentTypeLoader
                        .GetContentTypes()
                        .FirstOrDefault(t => t.Name == contentSchema.Name) : null;

            return contentType == null || GetAllowedContentTypeIds().Contains(contentType.ID);
        }

        private bool IsUnderAllowedTree(IContent content)
        {
            // The media check runs before the branch check, so an asset whose folder owner cannot
            // be loaded is rejected even when no branches are configured.
            if(content is IContentMedia)
            {
                // Only the first ContentAssetFolder among the ancestors is used, and media with
                // none is accepted at once, without the branch check below.
                var folder = _contentLoader.GetAncestors(content.ContentLink)
                    .OfType<ContentAssetFolder>()
                    .FirstOrDefault();

                if(folder is null)
                {
                    return true;
                }

                // A found owner takes the media's place in the branch check below, so the owner's
                // own ID and ancestors decide.
                if(!_contentLoader.TryGet(folder.ContentOwnerID, out IContent owner))
                {
                    _logger.AbandonedAsset(content.Name,content.ContentGuid.ToString("N"));
                    // This is an orphan asset folder, do not index it
                    return false;
                }

                content = owner;
            }

            if (!HasContentIdConfigued())
            {
                return true;
            }

            var configContentIds = _options.Value.Include.ContentIds;
            // A configured ID counts as inside its own branch, and only the numeric ID is
            // compared.
            if(configContentIds.Contains(content.ContentLink.ID))
            {
                return true;
            }

            // Example: with ContentIds [10], page 42 whose ancestors include 10 is allowed, while
            // a page whose only ancestors are 1 and 5 is not.
            return _contentLoader.GetAncestors(content.ContentLink)
                .Any(a => configContentIds.Contains(a.ContentLink.ID));
        }

        private bool IsAllowedContentType(int contentTypeId)
        {
            return !HasContentTypeIdConfigued() || GetAllowedContentTypeIds().Contains(contentTypeId);
        }

        /// <summary>
        /// Example: the configured names resolve to ID 5, and GetDescendants of type 5 yields 7 and
        /// 9, giving [5, 7, 9]; Distinct drops an ID that is both configured and a descendant.
        /// </summary>
        private List<int> GetAllowedContentTypeIds()
        {
            var configContentTypeIds = GetConfigContentTypeIds();

            if(configContentTypeIds.Count == 0)
            {
                // If no configured name matched a loaded type, the list is empty and every type is
                // rejected, because IsAllowedContentType still sees names configured.
                return new(0);
            }

            var contentTypes = _contentTypeLoader.GetContentTypes().Where(t => configContentTypeIds.Contains(t.ID));

            foreach (var contentType in contentTypes)
            {
                // Adding to the list inside the loop works because the loop walks the loader's
                // types, not this list.
                configContentTypeIds.AddRange(_contentTypeLoader.GetDescendants(contentType).Select(t => t.ID));
            }

            return configContentTypeIds.Distinct().ToList();
        }

        private List<int> GetConfigContentTypeIds()
        {
            if (!HasContentTypeIdConfigued())
            {
                return new List<int>();
            }

            var contentTypes = _options.Value.Include.ContentTypes;
            // Names that match no loaded type are dropped without a warning.
            return _contentTypeLoader.GetContentTypes()
                .Where(type => contentTypes.Contains(type.Name))
                .Select(type => type.ID)
                .Distinct()
                .ToList();
        }

        private bool HasContentTypeIdConfigued()
        {
            // A null Include, or a null or empty list, turns the type filter off.
            return _options.Value.Include?.ContentTypes is not null && _options.Value.Include.ContentTypes.Count != 0;
        }

        private bool HasContentIdConfigued()
        {
            return _options.Value.Include?.ContentIds is not null && _options.Value.Include.ContentIds.Count != 0;
        }
    }

    internal static partial class DefaultIndexingEvaluatorExtensions
    {
        [LoggerMessage(LogLevel.Information, Message = "Skipped index content '{name}' with key '{key}' since it is in abandoned asset folder")]
        public static partial void AbandonedAsset(this ILogger<DefaultIndexingEvaluator> logger, string name, string key);
    } 
}
