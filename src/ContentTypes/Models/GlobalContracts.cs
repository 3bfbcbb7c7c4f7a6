namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class GlobalContracts
{
    internal static GraphContentTypeDefinition Item { get; } = GraphContentTypeDefinition.CreateAbstract
    (
        GlobalContractKeys.Item.TypeName
        , properties: [GraphPropertyDefinition.Component(GlobalContractKeys.ItemMetadataKey, GlobalContractKeys.Metadata.TypeName)]
        , description: "The base type for all Item types."
    );

    internal static GraphContentTypeDefinition Metadata { get; } = GraphContentTypeDefinition.Create
    (
        GlobalContractKeys.Metadata.TypeName
        , GraphContentTypeDefinitionType.Property
        , properties:
        [
            GraphPropertyDefinition.String("key", isSearchable: false)
            , GraphPropertyDefinition.String("displayName", GraphIndexingMode.Searchable, false)
            , GraphPropertyDefinition.DateTime("lastModified", isSearchable: false)
            , GraphPropertyDefinition.String("type", isSearchable: false)
        ]
        , description: "The base metadata type for items."
    );

    internal static GraphContentTypeDefinition AssetItem { get; } = GraphContentTypeDefinition.CreateAbstract
    (
        GlobalContractKeys.AssetItem.TypeName
        , implements: [GlobalContractKeys.Item.TypeName]
        , properties: [GraphPropertyDefinition.Component(GlobalContractKeys.AssetMetadataKey, GlobalContractKeys.AssetMetadata.TypeName)]
        , description: "The base type for all Asset Item types."
    );

    internal static GraphContentTypeDefinition AssetMetadata { get; } = GraphContentTypeDefinition.Create
    (
        GlobalContractKeys.AssetMetadata.TypeName
        , GraphContentTypeDefinitionType.Property
        , properties:
        [
            GraphPropertyDefinition.Float("fileSize", isSearchable: false)
            , GraphPropertyDefinition.String("mimeType", isSearchable: false)
            , GraphPropertyDefinition.String("url", isSearchable: false)
        ]
        , description: "Metadata for asset items."
    );

    internal static GraphContentTypeDefinition ImageItem { get; } = GraphContentTypeDefinition.CreateAbstract
    (
        GlobalContractKeys.ImageItem.TypeName
        , implements: [GlobalContractKeys.AssetItem.TypeName]
        , properties: [GraphPropertyDefinition.Component(GlobalContractKeys.ImageMetadataKey, GlobalContractKeys.ImageMetadata.TypeName)]
        , description: "The base type for all Image Item types."
    );

    internal static GraphContentTypeDefinition ImageMetadata { get; } = GraphContentTypeDefinition.Create
    (
        GlobalContractKeys.ImageMetadata.TypeName
        , GraphContentTypeDefinitionType.Property
        , properties:
        [
            GraphPropertyDefinition.Integer("width", isSearchable: false)
            , GraphPropertyDefinition.Integer("height", isSearchable: false)
        ]
        , description: "Metadata specific to image items."
    );

    internal static GraphContentTypeDefinition ChangesetItem { get; } = GraphContentTypeDefinition.CreateAbstract
    (
        GlobalContractKeys.ChangesetItem.TypeName
        , implements: [GlobalContractKeys.Item.TypeName]
        , properties: [GraphPropertyDefinition.Component(GlobalContractKeys.ChangesetMetadataKey, GlobalContractKeys.ChangesetMetadata.TypeName)]
        , description: "The base type for all Changeset Item types."
    );

    internal static GraphContentTypeDefinition ChangesetMetadata { get; } = GraphContentTypeDefinition.Create
    (
        GlobalContractKeys.ChangesetMetadata.TypeName
        , GraphContentTypeDefinitionType.Property
        , properties:
        [
            GraphPropertyDefinition.String("changesetKey", isSearchable: false)
            , GraphPropertyDefinition.String("changesetName", isSearchable: false)
            , GraphPropertyDefinition.String("status", isSearchable: false)
            , GraphPropertyDefinition.String("locale", isSearchable: false)
        ]
        , description: "Metadata for changeset items."
    );
}
