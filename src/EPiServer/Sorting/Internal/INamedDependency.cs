/*
 * An item exposing its name and the names it depends on.
 */
namespace EPiServer.Sorting.Internal;

internal interface INamedDependency
{
	string Name { get; }

	IEnumerable<string> Dependencies { get; }
}
