/*
 * Decides whether a property definition takes part in indexing: null definitions, system
 * properties and those with indexing type None are excluded, and NotNullWhen lets callers use the
 * definition after a true result.
 */
using System.Diagnostics.CodeAnalysis;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Extensions;

internal static class PropertyDefinitionExtensions
{
    public static bool ShouldBeIndexed([NotNullWhen(true)] this PropertyDefinition? propertyDefinition)
    {
        if (propertyDefinition is null)
        {
            return false;
        }

        if (propertyDefinition.IsSystemProperty || propertyDefinition.IndexingType == IndexingType.None)
        {
            return false;
        }

        return true;
    }
}
