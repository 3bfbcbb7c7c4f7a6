/*
 * Names for the global contract schemas. MappedContentTypeRepository compares
 * GlobalContractSourceKey against ContentType.Source to exclude such types. The *MetadataKey
 * constants name the metadata fields, while the keys below name the metadata types.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;
internal static class GlobalContractKeys
{
    public const string GlobalContractSourceKey = "globalcontract";
    public const string ItemMetadataKey = "_itemMetadata";
    public const string AssetMetadataKey = "_assetMetadata";
    public const string ImageMetadataKey = "_imageMetadata";
    public const string ChangesetMetadataKey = "_changesetMetadata";

    public static readonly AbstractSchemaKey Item = new("_Item");
    public static readonly AbstractSchemaKey Metadata = new("_Metadata");
    public static readonly AbstractSchemaKey AssetItem = new("_AssetItem");
    public static readonly AbstractSchemaKey AssetMetadata = new("_AssetMetadata");
    public static readonly AbstractSchemaKey ImageItem = new("_ImageItem");
    public static readonly AbstractSchemaKey ImageMetadata = new("_ImageMetadata");
    public static readonly AbstractSchemaKey ChangesetItem = new("_ChangesetItem");
    public static readonly AbstractSchemaKey ChangesetMetadata = new("_ChangesetMetadata");
}
