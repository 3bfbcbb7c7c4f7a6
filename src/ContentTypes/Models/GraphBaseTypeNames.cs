/*
 * Public name of the shared base content type, with a leading underscore.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

public static class GraphBaseTypeNames
{
    public const string Content = "_Content";
}
