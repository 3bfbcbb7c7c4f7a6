/*
 * Built-in hierarchy of global contract types. _Item is the abstract root, holding an
 * _itemMetadata component of type _Metadata. _AssetItem and _ChangesetItem name _Item as their
 * base, and _ImageItem names _AssetItem. Each level adds its own metadata component whose type is
 * a Property-kind definition with Queryable fields. Base and component types are referenced by
 * TypeName strings, not interface names.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class GlobalContracts
{
    /// <summary>
    /// Built with CreateAbstract, which takes no type-kind argument; the metadata types use Create
    /// with GraphContentTypeDefinitionType.Property.
    /// </summary>
    internal static GraphContentTypeDefinition Item { get; } = GraphContentTypeDefinition.CreateAbstract
    (
        GlobalContractKeys.Item.TypeName
        , properties: [GraphPropertyDefinition.Component(GlobalContractKeys.ItemMetadataKey, GlobalContractKeys.Metadata.TypeName)]
        , description: "The base type for all Item types."
    );

    /// <summary>
    /// Property kind because it is used as the component type of _itemMetadata, not as a standalone
    /// item.
    /// </summary>
    internal static GraphContentTypeDefinition Metadata { get; } = GraphContentTypeDefinition.Create
    (
        GlobalContractKeys.Metadata.TypeName
        , GraphContentTypeDefinitionType.Property
        , properties:
        [
            GraphPropertyDefinition.String("key", indexingMode: GraphIndexingMode.Queryable)
            , GraphPropertyDefinition.String("displayName", GraphIndexingMode.Searchable, false)
            , GraphPropertyDefinition.DateTime("lastModified", indexingMode: GraphIndexingMode.Queryable)
            , GraphPropertyDefinition.String("type", indexingMode: GraphIndexingMode.Queryable)
        ]
        , description: "The base metadata type for items."
    );

    internal static GraphContentTypeDefinition AssetItem { get; } = GraphContentTypeDefinition.CreateAbstract
    (
        GlobalContractKeys.AssetItem.TypeName
        , baseTypes: [GlobalContractKeys.Item.TypeName]
        , properties: [GraphPropertyDefinition.Component(GlobalContractKeys.AssetMetadataKey, GlobalContractKeys.AssetMetadata.TypeName)]
        , description: "The base type for all Asset Item types."
    );

    internal static GraphContentTypeDefinition AssetMetadata { get; } = GraphContentTypeDefinition.Create
    (
        GlobalContractKeys.AssetMetadata.TypeName
        , GraphContentTypeDefinitionType.Property
        , properties:
        [
            GraphPropertyDefinition.Float("fileSize", indexingMode: GraphIndexingMode.Queryable)
            , GraphPropertyDefinition.String("mimeType", indexingMode: GraphIndexingMode.Queryable)
            , GraphPropertyDefinition.String("url", indexingMode: GraphIndexingMode.Queryable)
        ]
        , description: "Metadata for asset items."
    );

    /// <summary>
    /// Lists only AssetItem as its base; the link to Item comes through AssetItem's own baseTypes.
    /// </summary>
    internal static GraphContentTypeDefinition ImageItem { get; } = GraphContentTypeDefinition.CreateAbstract
    (
        GlobalContractKeys.ImageItem.TypeName
        , baseTypes: [GlobalContractKeys.AssetItem.TypeName]
        , properties: [GraphPropertyDefinition.Component(GlobalContractKeys.ImageMetadataKey, GlobalContractKeys.ImageMetadata.TypeName)]
        , description: "The base type for all Image Item types."
    );

    internal static GraphContentTypeDefinition ImageMetadata { get; } = GraphContentTypeDefinition.Create
    (
        GlobalContractKeys.ImageMetadata.TypeName
        , GraphContentTypeDefinitionType.Property
        , properties:
        [
            GraphPropertyDefinition.Integer("width", indexingMode: GraphIndexingMode.Queryable)
            , GraphPropertyDefinition.Integer("height", indexingMode: GraphIndexingMode.Queryable)
        ]
        , description: "Metadata specific to image items."
    );

    /// <summary>
    /// Names Item directly as its base, so changeset items sit beside asset items rather than under
    /// them.
    /// </summary>
    internal static GraphContentTypeDefinition ChangesetItem { get; } = GraphContentTypeDefinition.CreateAbstract
    (
        GlobalContractKeys.ChangesetItem.TypeName
        , baseTypes: [GlobalContractKeys.Item.TypeName]
        , properties: [GraphPropertyDefinition.Component(GlobalContractKeys.ChangesetMetadataKey, GlobalContractKeys.ChangesetMetadata.TypeName)]
        , description: "The base type for all Changeset Item types."
    );

    internal static GraphContentTypeDefinition ChangesetMetadata { get; } = GraphContentTypeDefinition.Create
    (
        GlobalContractKeys.ChangesetMetadata.TypeName
        , GraphContentTypeDefinitionType.Property
        , properties:
        [
            GraphPropertyDefinition.String("changesetKey", indexingMode: GraphIndexingMode.Queryable)
            , GraphPropertyDefinition.String("changesetName", indexingMode: GraphIndexingMode.Queryable)
            , GraphPropertyDefinition.String("status", indexingMode: GraphIndexingMode.Queryable)
            , GraphPropertyDefinition.String("locale", indexingMode: GraphIndexingMode.Queryable)
        ]
        , description: "Metadata for changeset items."
    );
}
