/*
 * Fixed GUIDs of CMS system content types, grouped into two sets. Hidden is the set
 * MappedContentTypeRepository excludes. The sets overlap: Section appears only in All, and
 * CommerceCatalogRoot only in Hidden.
 */
namespace Dalnonix.Graph.Cms.ContentTypes;

internal static class SystemContentTypes
{
    public static readonly Guid RootPage = new("3fa7d9e7-877b-11d3-827c-00a024cacfcb");
    public static readonly Guid RecycleBin = new("4eea90cd-4210-4115-a399-6d6915554e10");
    public static readonly Guid ContentAssetFolder = new("e9ab78a3-1bbf-48ef-a8d4-1c1f98e80d91");
    public static readonly Guid ContentFolder = new("52f8d1e9-6d87-4db6-a465-41890289fb78");
    public static readonly Guid Section = new("951a2959-cbad-4c9a-86cd-f17d3537b3d1");
    public static readonly Guid CommerceCatalogRoot = new("c57885b5-c74c-4467-9ebf-4e56764dcb75");

    /// <summary>
    /// HashSet lookups compare GUID values, so any instance with the same value matches.
    /// </summary>
    public static readonly HashSet<Guid> All = [RootPage, RecycleBin, ContentAssetFolder, ContentFolder, Section];
    public static readonly HashSet<Guid> Hidden = [RootPage, RecycleBin, ContentAssetFolder, CommerceCatalogRoot];
}
