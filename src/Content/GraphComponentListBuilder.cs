/*
 * Builds the item list for one component list property. Each Add or AddAsync call creates a fresh
 * GraphPropertyBuilder with the same item schema and suffix flag, runs the caller's callback on
 * it, and then appends the built dictionary, so items keep their call order. Build hands back the
 * internal list itself, so items added after Build also show in the result already stored.
 */
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Content;

public sealed class GraphComponentListBuilder
{
    private readonly ContentSchemaRepository _contentSchemaRepository;
    private readonly ContentSchema _itemSchema;
    private readonly bool _skipTypeSuffix;
    private readonly List<IDictionary<string, object>> _items = new();

    internal GraphComponentListBuilder(
        ContentSchemaRepository contentSchemaRepository,
        ContentSchema itemSchema,
        bool skipTypeSuffix = false)
    {
        _contentSchemaRepository = contentSchemaRepository;
        _itemSchema = itemSchema;
        _skipTypeSuffix = skipTypeSuffix;
    }

    /// <summary>
    /// Add a new component to the list.
    /// </summary>
    public GraphComponentListBuilder Add(Action<GraphPropertyBuilder> configure)
    {
        // A new builder per item keeps each item's properties separate; if configure throws,
        // nothing is appended.
        var builder = new GraphPropertyBuilder(_contentSchemaRepository, _itemSchema, _skipTypeSuffix);
        configure(builder);
        _items.Add(builder.Build());
        return this;
    }

    /// <summary>
    /// Add a new component to the list asynchronously.
    /// </summary>
    public async Task<GraphComponentListBuilder> AddAsync(Func<GraphPropertyBuilder, Task> configure)
    {
        var builder = new GraphPropertyBuilder(_contentSchemaRepository, _itemSchema, _skipTypeSuffix);
        // There is no cancellation token here; the item is appended only after the callback's task
        // completes, and a faulted task leaves the list unchanged.
        await configure(builder);
        _items.Add(builder.Build());
        return this;
    }

    internal IList<IDictionary<string, object>> Build() => _items;
}
