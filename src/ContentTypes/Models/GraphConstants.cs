/*
 * Marks that the graph schema language appends to a field type: "!" makes it non-null.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class GraphConstants
{
    public const string NonNullPostfix = PropertyKeys.NonNullableSuffix;
}
