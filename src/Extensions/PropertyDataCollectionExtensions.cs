/*
 * Looks up properties of a collection by a span of their name, ignoring case, so that a dotted
 * path can be walked without allocating a string per segment.
 */
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Extensions;

internal static class PropertyDataCollectionExtensions
{
    public static Dictionary<string, PropertyData>.AlternateLookup<ReadOnlySpan<char>> GetSpanLookup(this PropertyDataCollection properties)
    {
        var byName = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in properties)
        {
            byName.TryAdd(property.Name, property);
        }

        return byName.GetAlternateLookup<ReadOnlySpan<char>>();
    }
}
