/*
 * Treats two property definitions as equal when their names match under ordinal, case-insensitive
 * comparison, so "Title" and "title" collide in a set using Default; kind and flags are ignored.
 */
using System;
using System.Collections.Generic;

namespace Dalnonix.Graph.Cms.ContentTypes.Models
{
    /// <summary>
    /// Defines methods to support the comparison of <see cref="GraphPropertyDefinition"/> objects for equality using their **Name** properties only.
    /// </summary>
    internal sealed class GraphPropertyDefinitionNameComparer : IEqualityComparer<GraphPropertyDefinition>
    {
        public static GraphPropertyDefinitionNameComparer Default { get; } = new();

        public bool Equals(GraphPropertyDefinition? x, GraphPropertyDefinition? y)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(x?.Name, y?.Name);
        }

        public int GetHashCode(GraphPropertyDefinition obj)
        {
            // A null argument hashes like an empty name.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.Name ?? string.Empty);
        }
    }
}
