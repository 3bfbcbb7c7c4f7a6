/*
 * Orders items so that each comes after every item it names as a dependency. It does this by
 * sweeping a list of unresolved items again and again, moving out each item whose dependencies
 * have all been resolved. If a full sweep moves nothing, it gathers the unresolved items that name
 * each other and the items that name names absent from the input, and throws both sets in one
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Sorting.Internal;

internal static class NamedDependencySorter
{
    public static IEnumerable<T> Sort<T>(this IEnumerable<T> dependencyTypes, bool throwOnMissingTypes = true)
        where T : INamedDependency
    {
        var remainingTypes = dependencyTypes.ToList();
        var resolvedTypes = new List<T>();

        var resolvedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Built ignoring case, so this membership check matches resolvedNames.
        var currentBatchNames = dependencyTypes.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // If things are partially loaded we need to tell the dependencies are loaded.
        if (!throwOnMissingTypes)
        {
            // Names that no input item carries are marked resolved in advance, so items waiting
            // only on them can sort at once instead of failing.
            foreach (var dependencyName in dependencyTypes.SelectMany(t => t.Dependencies.Where(d => !currentBatchNames.Contains(d))))
            {
                resolvedNames.Add(dependencyName);
            }
        }

        // The count at the start of a sweep; if a whole sweep leaves it unchanged, no further
        // progress is possible.
        int lastCount = remainingTypes.Count;
        int i = 0;

        // Can't use for since resolved types get removed from remainingTypes
        while (remainingTypes.Count > 0)
        {
            var type = remainingTypes[i];

            if (resolvedNames.IsSupersetOf(type.Dependencies))
            {
                resolvedTypes.Add(type);
                resolvedNames.Add(type.Name);

                // The post-decrement, paired with the ++i below, keeps the index on the element
                // that shifted into the freed slot. For example, when A resolves in [A,B,C], i
                // goes to -1 and then 0, which is now B.
                remainingTypes.RemoveAt(i--);
            }

            if (++i >= remainingTypes.Count)
            {
                // For example, with A depending on B and B on A, neither is ever removed, the
                // count stays at 2, and the exception is thrown.
                if (lastCount == remainingTypes.Count)
                {
                    var circularDependencies = ResolveCirularTypes(remainingTypes).ToArray();

                    throw new NamedDependencySortException(
                        ResolveMissingTypes(dependencyTypes, remainingTypes).ToArray(),
                        circularDependencies);
                }

                i = 0;
                lastCount = remainingTypes.Count;
            }
        }

        // Items come out in resolution order, and items freed in the same sweep keep their input
        // order.
        return resolvedTypes;
    }

    /// <summary>
    /// Find missing dependencies.
    /// </summary>
    private static IEnumerable<INamedDependency> ResolveMissingTypes<T>(IEnumerable<T> allTypes, IEnumerable<T> unresolvedTypes)
         where T : INamedDependency
    {
        foreach (var type in unresolvedTypes)
        {
            // A dependency counts as missing when no input item has that name, compared ignoring
            // case.
            var missingDependencies = type.Dependencies.Where(t => !allTypes.Any(a => a.Name.Equals(t, StringComparison.OrdinalIgnoreCase)));

            if (missingDependencies.Any())
            {
                yield return new DependencyTypeForException(type.Name, missingDependencies);
            }
        }
    }

    /// <summary>
    /// Find circular dependencies.
    /// </summary>
    private static IEnumerable<INamedDependency> ResolveCirularTypes<T>(IEnumerable<T> unresolvedTypes)
        where T : INamedDependency
    {
        foreach (var type in unresolvedTypes)
        {
            // This reports every unresolved item that names another unresolved item, so an item
            // that is only blocked behind a cycle is listed too.
            var dependencies = type.Dependencies.Where(t => unresolvedTypes.Any(c => c.Name.Equals(t, StringComparison.OrdinalIgnoreCase)));

            if (dependencies.Any())
            {
                yield return new DependencyTypeForException(type.Name, dependencies);
            }
        }
    }

    /// <summary>
    /// Carries an item's name with just the subset of its dependencies that caused the failure.
    /// </summary>
    readonly struct DependencyTypeForException : INamedDependency
    {
        public DependencyTypeForException(string name, IEnumerable<string> dependecies)
        {
            Name = name;
            Dependencies = dependecies;
        }

        public string Name { get; }

        public IEnumerable<string> Dependencies { get; }
    }
}
