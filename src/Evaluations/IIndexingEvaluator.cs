/*
 * Three yes-or-no indexing checks: per content item, per model type and per content schema.
 */
using EPiServer.Core;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using System;

namespace Dalnonix.Graph.Cms.Evaluations;

internal interface IIndexingEvaluator
{
    bool ShouldIndex(IContent content);

    bool ShouldIndexType(Type modelType);

    bool ShouldIndexContentSchema(ContentSchema contentSchema);
}
