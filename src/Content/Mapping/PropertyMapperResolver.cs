/*
 * Picks the property mapper for a property definition and remembers that choice for each
 * combination of data type, definition type name and kind. Mappers are tried in a fixed priority
 * order, and the first whose CanMap accepts the definition wins, with DefaultPropertyMapper as the
 * fallback. CleanCache forgets all choices so that the next Resolve computes them again.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class PropertyMapperResolver
{
    private readonly IEnumerable<IPropertyMapper> _propertyMappers;
    private readonly ConcurrentDictionary<string, IPropertyMapper> _resolvedPropertyMappers;

    public PropertyMapperResolver(IEnumerable<IPropertyMapper> propertyMappers)
    {
        // System mappers come first because true compares above false and the sort is descending.
        // Within each group a higher Order goes first, and ToArray fixes this order once.
        _propertyMappers = propertyMappers.OrderByDescending(i => i, new SystemPropertyMapperComparer()).ThenByDescending(i => i.Order).ToArray();
        _resolvedPropertyMappers = new ConcurrentDictionary<string, IPropertyMapper>();
    }

    public IPropertyMapper Resolve(PropertyDefinition propertyDefinition)
    {
        // Definitions that share this key share a mapper, so a CanMap that checks other details,
        // such as the name, only ever sees the first definition resolved for the key.
        var mapperKey = $"{propertyDefinition.Type.DataType}:{propertyDefinition.Type.DefinitionType.Name}:{propertyDefinition.Kind}";
        // The static lambda receives its inputs through the state tuple. Under contention GetOrAdd
        // may run it more than once, but only one result is kept.
        return _resolvedPropertyMappers.GetOrAdd(
            mapperKey,
            static (_, args) =>
            {
                var propertyDefinition = args.propertyDefinition;

                foreach (var resolvedPropertyMapper in args.propertyMappers)
                {
                    if (resolvedPropertyMapper.CanMap(propertyDefinition))
                    {
                        return resolvedPropertyMapper;
                    }
                }

                return DefaultPropertyMapper.Instance;
            },
            (propertyMappers: _propertyMappers, propertyDefinition: propertyDefinition));
    }

    internal void CleanCache()
    {
        _resolvedPropertyMappers.Clear();
    }

    private sealed class SystemPropertyMapperComparer : IComparer<IPropertyMapper>
    {
        public int Compare(IPropertyMapper x, IPropertyMapper y)
        {
            bool xIsSystemMapper = x is ISystemPropertyMapper;
            bool yIsSystemMapper = y is ISystemPropertyMapper;
            return xIsSystemMapper.CompareTo(yIsSystemMapper);
        }
    }
}
