/*
 * Picks the converter for each property definition and caches the choice. Converters are sorted
 * once by descending Order. The first one whose IsDefinitionSupported accepts the definition wins.
 * If none accepts it, the default converter is used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content.Mapping;

class PropertyIndexerResolver
{
    private readonly IEnumerable<IPropertyIndexer> _propertyIndexers;
    private readonly ConcurrentDictionary<string, IPropertyIndexer> _resolvedPropertyIndexers;

    public PropertyIndexerResolver(IEnumerable<IPropertyIndexer> propertyIndexers)
    {
        // The sort runs once here; OrderByDescending is stable, so converters with equal Order
        // keep their registration order.
        _propertyIndexers = propertyIndexers.OrderByDescending(i => i.Order).ToArray();
        _resolvedPropertyIndexers = new();
    }

    public IPropertyIndexer Resolve(PropertyDefinition propertyDefinition)
    {
        // The key combines data type, definition type name and kind, so all definitions sharing
        // those three share one cached converter.
        var key = $"{propertyDefinition.Type.DataType}:{propertyDefinition.Type.DefinitionType.Name}:{propertyDefinition.Kind}";

        // Under concurrent calls, GetOrAdd may run the search more than once, but it stores only
        // one result per key.
        return _resolvedPropertyIndexers.GetOrAdd(key, k =>
        {
            foreach (var indexer in _propertyIndexers)
            {
                if (indexer.IsDefinitionSupported(propertyDefinition))
                {
                    return indexer;
                }
            }

            return DefaultPropertyIndexer.Instance;
        });
    }
}
