/*
 * Maps known type names to their property names using ordinal comparison, and tests whether a
 * definition is fully present.
 */
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Client.Models;

internal class GraphSchemaModel
{
    internal static readonly GraphSchemaModel Empty = new ();

    public IReadOnlyDictionary<string, IReadOnlySet<string>> ContentTypes { get; init; } =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, IReadOnlySet<string>> PropertyTypes { get; init; } =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);

    public bool IsEmpty => ContentTypes.Count == 0 && PropertyTypes.Count == 0;

    public bool Contains(GraphContentTypeDefinition definition)
    {
        var types = definition.Type == GraphContentTypeDefinitionType.Property ? PropertyTypes : ContentTypes;

        // True only if the name exists and every property is listed: with "Article" {"Title"},
        // Article(Title) matches and Article(Summary) does not; a definition with no properties
        // needs only the name.
        return types.TryGetValue(definition.Name, out var properties) &&
               definition.Properties.All(property => properties.Contains(property.Name));
    }
}
