/*
 * Shared property definitions for content metadata fields. Each is created once by a static
 * auto-property initializer, so every access returns the same instance. Most use the
 * GraphPropertyDefinition factory methods. Locale, Types, DisplayName, Status, LastModified and
 * Created pass GraphIndexingMode.Searchable; the others use the factory defaults.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class ContentMetadataDefinitions
{
    public static GraphPropertyDefinition Key { get; }
        = GraphPropertyDefinition.String("key");

    public static GraphPropertyDefinition Locale { get; }
        = GraphPropertyDefinition.String("locale", indexingMode: GraphIndexingMode.Searchable);

    public static GraphPropertyDefinition FallbackForLocale { get; }
        = GraphPropertyDefinition.String("fallbackForLocale");

    public static GraphPropertyDefinition Locales { get; }
        = GraphPropertyDefinition.StringList("locales");

    public static GraphPropertyDefinition Version { get; }
        = GraphPropertyDefinition.String("version");

    public static GraphPropertyDefinition Types { get; }
        = GraphPropertyDefinition.StringList("types", indexingMode: GraphIndexingMode.Searchable);

    /// <summary>
    /// Passes indexing mode and a third argument positionally; here it is true, whereas the
    /// displayName in GlobalContracts.Metadata passes false.
    /// </summary>
    public static GraphPropertyDefinition DisplayName { get; }
        = GraphPropertyDefinition.String("displayName", GraphIndexingMode.Searchable, true);

    public static GraphPropertyDefinition Published { get; }
        = GraphPropertyDefinition.DateTime("published");

    public static GraphPropertyDefinition Expired { get; }
        = GraphPropertyDefinition.DateTime("expired");

    public static GraphPropertyDefinition Status { get; }
        = GraphPropertyDefinition.String("status", indexingMode: GraphIndexingMode.Searchable);

    public static GraphPropertyDefinition Changeset { get; }
        = GraphPropertyDefinition.String("changeset");

    public static GraphPropertyDefinition Container { get; }
        = GraphPropertyDefinition.String("container");

    public static GraphPropertyDefinition Owner { get; }
        = GraphPropertyDefinition.String("owner");

    public static GraphPropertyDefinition RouteSegment { get; }
        = GraphPropertyDefinition.String("routeSegment");

    public static GraphPropertyDefinition LastModified { get; }
        = GraphPropertyDefinition.DateTime("lastModified", indexingMode: GraphIndexingMode.Searchable);

    public static GraphPropertyDefinition LastModifiedBy { get; }
        = GraphPropertyDefinition.String("lastModifiedBy");

    public static GraphPropertyDefinition Created { get; }
        = GraphPropertyDefinition.DateTime("created", indexingMode: GraphIndexingMode.Searchable);

    public static GraphPropertyDefinition CreatedBy { get; }
        = GraphPropertyDefinition.String("createdBy");

    /// <summary>
    /// The component type is the raw string "ContentUrl", not a schema key, so renaming that type
    /// means editing this literal.
    /// </summary>
    public static GraphPropertyDefinition Url { get; }
        = GraphPropertyDefinition.Component("url", "ContentUrl");

    public static GraphPropertyDefinition Categories { get; }
        = GraphPropertyDefinition.StringList("categories");

    public static GraphPropertyDefinition Path { get; }
        = GraphPropertyDefinition.StringList("path");

    /// <summary>
    /// The only definition here built with the constructor directly rather than a factory, giving a
    /// String property named "_rbac" with indexing None and two flags set to true.
    /// </summary>
    public static GraphPropertyDefinition Acl { get; }
        = new("_rbac", GraphPropertyType.String, GraphIndexingMode.None, true, true);

    /// <summary>
    /// Integer, unlike the other scalar fields here, which are strings, string lists or date-times.
    /// </summary>
    public static GraphPropertyDefinition SortOrder { get; }
        = GraphPropertyDefinition.Integer("sortOrder");

    public static GraphPropertyDefinition Variation { get; }
        = GraphPropertyDefinition.String("variation");
}
