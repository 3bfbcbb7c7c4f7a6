/*
 * Loads a batch of content in its master language without binding property values, then keeps only
 * items that can be indexed. An item is dropped if it is null, deleted, rejected by the indexing
 * evaluator, or unpublished while drafts are not synced. The remaining items are passed to the
 * permanent link cache warmup and then bound through the content binder. The binder's result is
 * what the method returns. Filtering comes first, so warmup and binding only ever see indexable
 * items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.ContentBindings;
using EPiServer.Core;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Evaluations;

namespace Dalnonix.Graph.Cms.Content;

internal class ContentIndexingLoader : IContentIndexingLoader
{
    private readonly IContentLoader _contentLoader;
    private readonly IPublishedStateAssessor _publishedStateAssessor;
    private readonly IIndexingEvaluator _indexingEvaluator;
    private readonly IContentBinder _contentBinder;
    private readonly PermanentLinkCacheWarmup _permanentLinkCacheWarmup;
    private readonly IOptions<GraphCmsOptions> _options;

    public ContentIndexingLoader(IContentLoader contentLoader, IPublishedStateAssessor publishedStateAssessor, IIndexingEvaluator indexingEvaluator, IContentBinder contentBinder, PermanentLinkCacheWarmup permanentLinkCacheWarmup, IOptions<GraphCmsOptions> options)
    {
        _contentLoader = contentLoader;
        _publishedStateAssessor = publishedStateAssessor;
        _indexingEvaluator = indexingEvaluator;
        _contentBinder = contentBinder;
        _permanentLinkCacheWarmup = permanentLinkCacheWarmup;
        _options = options;
    }

    public async Task<IEnumerable<IContent>> LoadItemsAsync(IEnumerable<ContentReference> contentReferences, CancellationToken cancellationToken)
    {
        var loadedItems = _contentLoader.GetItems(
                contentReferences,
                new LoaderOptions
                {
                    LanguageLoaderOption.MasterLanguage(), // content will be mapped by language fallback
                    BindingLoaderOption.Disconnected(), // indexed property values are binded manually using ContentBinder
                });

        // The draft-sync flag is read once for the whole batch rather than once per item.
        var isSyncDraft = _options.Value.ContentVersionSynchronizationMode.IsSyncDraft();

        var items = loadedItems
            .Where(content => {
                if (content is null || content.IsDeleted)
                {
                    return false;
                }

                if (!_indexingEvaluator.ShouldIndex(content))
                {
                    return false;
                }

                // Start and stop publish dates are ignored, so an item scheduled for later or
                // already expired still counts as published. When drafts are synced, an item that
                // has passed the earlier checks is kept whatever its published state.
                return isSyncDraft || _publishedStateAssessor.IsPublished(content, PublishedStateCondition.IgnoreStartPublish | PublishedStateCondition.IgnoreStopPublish);
            })
            .ToList();
        
        // The filtered list is materialized, so the filter runs only once and warmup and binding
        // work on exactly the same items.
        _permanentLinkCacheWarmup.ResolveReferences(items);
            
        return await _contentBinder.BindAsync(items, cancellationToken);
    }
}
