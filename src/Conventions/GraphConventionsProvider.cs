/*
 * Converts the configured computed-field conventions into a read-only map from content type to
 * ComputedFieldDefinition list, which is exposed through IGraphConventionsProvider. Excluded
 * content types are not carried over here.
 */
using System.Collections.ObjectModel;
using EPiServer.Core;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Core.Configuration;
using Dalnonix.Graph.Core.Models;

namespace Dalnonix.Graph.Cms.Conventions;

internal sealed class GraphConventionsProvider : IGraphConventionsProvider
{
    public IReadOnlyDictionary<Type, IReadOnlyList<ComputedFieldDefinition>> ComputedFields { get; }

    /// <summary>
    /// The map is built once from options.Value in the constructor. Lists changed after
    /// construction are not reflected, because each list is copied into a new array.
    /// </summary>
    public GraphConventionsProvider(IOptions<GraphConventionOptions> options)
    {
        var inputConventions = options.Value.ComputedFields;

        var mappedConventions = new Dictionary<Type, IReadOnlyList<ComputedFieldDefinition>>(inputConventions.Count);

        foreach (var (contentType, registrations) in inputConventions)
        {
            var mappedRegistrations = new ComputedFieldDefinition[registrations.Count];

            for (int i = 0; i < registrations.Count; ++i)
            {
                // Copies body and indexing type field by field. A type registered through
                // ForInstancesOf without any IncludeField call maps to an empty array.
                mappedRegistrations[i] = new ComputedFieldDefinition(registrations[i].Body, registrations[i].IndexingType);
            }

            mappedConventions[contentType] = mappedRegistrations;
        }

        // The wrapper prevents callers from changing the dictionary. The arrays inside are exposed
        // only as IReadOnlyList.
        ComputedFields = new ReadOnlyDictionary<Type, IReadOnlyList<ComputedFieldDefinition>>(mappedConventions);
    }
}
