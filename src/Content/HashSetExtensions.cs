/*
 * Adds each item to the set, skipping items already present.
 */
namespace Dalnonix.Graph.Cms.Content;

internal static class HashSetExtensions
{
	public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items)
	{
		foreach (var item in items)
		{
			set.Add(item);
		}
	}
}
