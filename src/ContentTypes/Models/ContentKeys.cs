/*
 * Schema keys for the base content contracts. AbstractSchemaKey derives each interface name, e.g.
 * "_Page" becomes "_IPage" because underscore-led names get "_I" in place of the underscore.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class ContentKeys
{
    /// <summary>
    /// Held as a const so it can be used where a compile-time constant is needed; Content below
    /// reuses it.
    /// </summary>
    internal const string ContentKey = "_Content";

    public const string PropertySuffix = "Property";

    public static readonly AbstractSchemaKey Content = new(ContentKey);
    public static readonly AbstractSchemaKey Component = new("_Component");
    public static readonly AbstractSchemaKey Page = new("_Page");
    public static readonly AbstractSchemaKey Media = new("_Media");
    public static readonly AbstractSchemaKey Image = new("_Image");
    public static readonly AbstractSchemaKey Video = new("_Video");
    public static readonly AbstractSchemaKey Folder = new("_Folder");
    public static readonly AbstractSchemaKey Experience = new("_Experience");
    public static readonly AbstractSchemaKey Section = new("_Section");
}
