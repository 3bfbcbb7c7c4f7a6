/*
 * Holds the module name "Graph" as a single shared constant.
 */
namespace Dalnonix.Graph.Cms;

internal static class GraphModule
{
	public const string ModuleName = "Graph";
}
