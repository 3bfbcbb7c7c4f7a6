/*
 * Compares two access control entry lists without regard to order. Null equals only null, and the
 * counts must match. Both lists are then sorted by Name and EntityType and compared pair by pair
 * with the entry's own Equals. One shared Instance serves all callers.
 */
using System.Diagnostics.CodeAnalysis;
using EPiServer.Security;

namespace Dalnonix.Graph.Cms.Content;

internal sealed class AccessControlEntryListComparer : IEqualityComparer<IEnumerable<AccessControlEntry>>
{
    public static AccessControlEntryListComparer Instance { get; } = new();

    public bool Equals(IEnumerable<AccessControlEntry>? first, IEnumerable<AccessControlEntry>? other)
    {
        if (first is null)
        {
            return other is null;
        }

        if (other is null)
        {
            return false;
        }

        // Count() walks both sequences, and the sort below walks them again, so lazy inputs are
        // enumerated more than once.
        if (first.Count() != other.Count())
        {
            return false;
        }

        // OrderBy is stable, so entries with the same Name and EntityType keep their input order
        // and are compared by position.
        var firstOrdered = first
                .OrderBy(x => x.Name)
                .ThenBy(x => x.EntityType);

        var otherOrdered = other
            .OrderBy(x => x.Name)
            .ThenBy(x => x.EntityType);

        foreach (var (firstItem, otherItem) in firstOrdered.Zip(otherOrdered))
        {
            if (!firstItem.Equals(otherItem))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Every entry is mixed into the hash in the Name and EntityType order used by Equals; an
    /// empty list gives the hash of an empty HashCode.
    /// </summary>
    public int GetHashCode([DisallowNull] IEnumerable<AccessControlEntry> list)
    {
        HashCode hash = new HashCode();
        foreach (var entry in list.OrderBy(x => x.Name).ThenBy(x => x.EntityType))
        {
            hash.Add(entry);
        }
        return hash.ToHashCode();
    }
}
