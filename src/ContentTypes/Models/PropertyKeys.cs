/*
 * String keys and name suffixes used when writing property values and schema field names into the
 * index. Most are plain field names. The last group holds suffixes appended to names, plus two CMS
 * property names, Layout and UnstructuredData.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class PropertyKeys
{
    public const string Categorization = "categorization";

    public const string Html = "html";

    public const string DisplayOption = "displayOption";

    public const string Json = "json";

    public const string Item = "item";

    public const string Id = "id";

    /// <summary>
    /// The underscore form differs from Id; both exist, so choosing the wrong one targets a
    /// different field.
    /// </summary>
    public const string GraphId = "_id";

    public const string Key = "key";

    public const string Locale = "locale";

    public const string Url = "url";

    public const string Default = "default";

    public const string Base = "base";

    public const string Hierarchical = "hierarchical";

    public const string Internal = "internal";

    public const string Graph = "graph";

    public const string Relative = "relative";

    public const string Type = "type";

    public const string Nodes = "nodes";

    public const string Index = "index";

    public const string Text = "text";

    public const string Title = "title";

    public const string Target = "target";

    public const string Reference = "ref";

    public const string Searchable = "searchable";

    /// <summary>
    /// Both this suffix and SkipSuffix start with three underscores; appending this one to title
    /// gives title___searchable.
    /// </summary>
    public const string SearchableSuffix = "___searchable";

    public const string SkipSuffix = "___skip";

    public const string TypeSuffix = "$$";

    public const string NonNullableSuffix = "!";

    public const string EPiLayout = "Layout";

    public const string EPiUnstructuredData = "UnstructuredData";
}
