/*
 * Translates the CMS IndexingType enum into GraphIndexingMode, matching members by name. Any other
 * value, such as an undefined cast integer, falls back to Default instead of throwing.
 */
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class GraphIndexingModeExtensions
{
    /// <summary>
    /// Mapper from DataAbstraction.IndexingType to GraphIndexingMode
    /// </summary>
    public static GraphIndexingMode ToGraphIndexingMode(this IndexingType indexingType) => indexingType switch
    {
        IndexingType.None => GraphIndexingMode.None,
        IndexingType.Default => GraphIndexingMode.Default,
        IndexingType.Queryable => GraphIndexingMode.Queryable,
        IndexingType.Searchable => GraphIndexingMode.Searchable,
        _ => GraphIndexingMode.Default
    };
}
