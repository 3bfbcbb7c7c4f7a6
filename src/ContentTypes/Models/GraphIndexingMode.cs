/*
 * An unset value is Default because Default is zero; None is set to -1.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

public enum GraphIndexingMode
{
    None = -1,
    Default = 0,
    Queryable = 1,
    Searchable = 2,
}
