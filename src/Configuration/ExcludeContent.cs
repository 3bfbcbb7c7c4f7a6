/*
 * Decides whether a CLR type is excluded by matching it against generic type definitions or base
 * types in Types, caching each answer per type in a concurrent dictionary.
 */
using System.Collections.Concurrent;

namespace Dalnonix.Graph.Cms.Configuration
{
    public class ExcludeContent
    {
        private readonly ConcurrentDictionary<Type, bool> _typesCache = new ConcurrentDictionary<Type, bool>();

        /// <summary>
        /// Starts with the open IDictionary&lt;,&gt;, so every dictionary type is excluded by
        /// default.
        /// </summary>
        public ICollection<Type> Types { get; } = new List<Type>
        {
            typeof(IDictionary<,>).GetGenericTypeDefinition()
        };

        public bool IsTypeExcluded(Type type)
        {
            ArgumentNullException.ThrowIfNull(type, nameof(type));

            // Each answer is cached per type, so types added to Types after a type was first
            // checked do not change its result.
            return _typesCache.GetOrAdd(type, CreateCacheEntry);
        }

        private bool CreateCacheEntry(Type type)
        {
            // Check interfaces for a generic type definition match
            var isInterfaceMatch = type.GetInterfaces().Where(t => t.IsGenericType)
                .Select(t => t.GetGenericTypeDefinition())
                .Any(Types.Contains);

            if (isInterfaceMatch)
            {
                return true;
            }

            // Check the generic type definition itself
            if (type.IsGenericType && Types.Contains(type.GetGenericTypeDefinition()))
            {
                return true;
            }

            // Fall back to assignability for non-generic or complex cases.
            return Types.Any(type.IsAssignableTo);
        }
    }
}
