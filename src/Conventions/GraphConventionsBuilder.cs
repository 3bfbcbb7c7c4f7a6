/*
 * Fluent entry point that writes conventions into the GraphConventionOptions instance it wraps.
 * ExcludeContentType records types to skip, and ForInstancesOf returns a per-type builder for
 * computed fields.
 */
using EPiServer.Core;

using Microsoft.Extensions.Options;

namespace Dalnonix.Graph.Cms.Conventions;

public sealed class GraphConventionsBuilder
{
    private readonly GraphConventionOptions _options;

    public GraphConventionsBuilder(GraphConventionOptions options)
    {
        _options = options;
    }

    public GraphConventionsBuilder ExcludeContentType<T>() where T : class, IContentData
    {
        _options.ExcludedContentTypes.Add(typeof(T));
        return this;
    }

    public ContentTypeConventionBuilder<T> ForInstancesOf<T>() where T : class, IContentData
    {
        // The list is created only on the first call for a type. Later calls for the same type
        // return builders that append to the existing list, so registrations accumulate instead of
        // being replaced.
        if (!_options.ComputedFields.TryGetValue(typeof(T), out var registrationList))
        {
            registrationList = [];
            _options.ComputedFields[typeof(T)] = registrationList;
        }

        return new ContentTypeConventionBuilder<T>(this, registrationList);
    }
}
