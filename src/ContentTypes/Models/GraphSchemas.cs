/*
 * Holds the "graph" source key and the schema key named Data.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models
{
    internal static class GraphSchemas
    {
        public const string GraphSourceKey = "graph";

        public static readonly AbstractSchemaKey Data = new("Data");
    }
}
