/*
 * Wraps another indexing evaluator and refuses content that carries a variation while the
 * "content_variations_enabled" feature is off. Every other decision, including schema sync, is
 * passed to the wrapped evaluator unchanged.
 */
using EPiServer.Cms.FeatureManagement;
using EPiServer.Core;

using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Evaluations;

/// <summary>
/// Feature enabled verification when indexing content to graph
/// </summary>
internal sealed class FeatureBasedGraphIndexingEvaluator : IIndexingEvaluator
{
    private readonly IIndexingEvaluator _inner;
    private readonly IFeatureEvaluator _featureEvaluator;

    public FeatureBasedGraphIndexingEvaluator(IIndexingEvaluator inner, IFeatureEvaluator featureEvaluator)
    {
        _inner = inner;
        _featureEvaluator = featureEvaluator;
    }

    public bool ShouldIndex(IContent content)
    {
        // The feature check runs first and short-circuits, so the wrapped evaluator is never asked
        // about variation content while the feature is off.
        return IsVariationEnabled(content) && _inner.ShouldIndex(content);
    }

    public bool ShouldIndexType(Type modelType) => _inner.ShouldIndexType(modelType);

    public bool ShouldIndexContentSchema(ContentSchema contentSchema)
    {
        return _inner.ShouldIndexContentSchema(contentSchema);
    }

    private bool IsVariationEnabled(IContent content)
    {
        // Cannot index variation content when the feature toggle is disabled
        if (content is IVersionable versionableContent && !String.IsNullOrEmpty(versionableContent.Variation))
        {
            if (!_featureEvaluator.IsEnabled("content_variations_enabled"))
            {
                return false;
            }
        }

        return true;
    }
}
