/*
 * Declares the built-in metadata types attached to content, their schema keys and the field lists
 * each one carries. Media metadata builds on instance metadata, which builds on content metadata,
 * and item metadata builds directly on content metadata; each type names its base by TypeName.
 * Field lists reuse shared definitions from ContentMetadataDefinitions. Content types reach this
 * metadata through the _metadata component field, which points at the content metadata interface
 * name.
 */
using System.Linq;
using System.Collections.Generic;

namespace Dalnonix.Graph.Cms.ContentTypes.Models
{
    internal static class MetadataSchemas
    {
        /// <summary>
        /// Static initializers run in textual order, so these keys must stay above
        /// ContentMetadataProperty and the type definitions that read them, or those would see null
        /// keys.
        /// </summary>
        public static readonly AbstractSchemaKey ContentMetadataKey = new("ContentMetadata");
        public static readonly AbstractSchemaKey InstanceMetadataKey = new("InstanceMetadata");
        public static readonly AbstractSchemaKey MediaMetadataKey = new("MediaMetadata");
        public static readonly AbstractSchemaKey ItemMetadataKey = new("ItemMetadata");

        public const string PageMetadataKey = "_PageMetadata";

        /// <summary>
        /// Builds a new set on every access, so callers may change the result without affecting
        /// others. Lookups use the default case-sensitive comparison, and a name that appears
        /// twice, such as in both the metadata keys and the composition keys, collapses into one
        /// entry.
        /// </summary>
        public static HashSet<string> AllMetaTypeKeys => new(new[]
        {
            ContentMetadataKey.TypeName,
            ContentMetadataKey.InterfaceName,
            InstanceMetadataKey.TypeName,
            InstanceMetadataKey.InterfaceName,
            MediaMetadataKey.TypeName,
            MediaMetadataKey.InterfaceName,
            ItemMetadataKey.TypeName,
            ItemMetadataKey.InterfaceName,
            PageMetadataKey
        }.Concat(CompositionSchemas.AllCompositionTypeKeys));

        /// <summary>
        /// This is always a non-list, optional Component field typed by the content metadata
        /// interface name, and it is Queryable through the constructor default.
        /// </summary>
        internal static GraphPropertyDefinition ContentMetadataProperty { get; }
            = GraphPropertyDefinition.Component("_metadata", ContentMetadataKey.InterfaceName, required: false);

        public static GraphContentTypeDefinition ContentMetadata { get; }
            = GraphContentTypeDefinition.Create(
                name: ContentMetadataKey.TypeName,
                type: GraphContentTypeDefinitionType.Property,
                properties: ContentProperties(),
                description: "The base type for content metadata types.");

        public static GraphContentTypeDefinition InstanceMetadata { get; }
            = GraphContentTypeDefinition.Create(
                name: InstanceMetadataKey.TypeName,
                type: GraphContentTypeDefinitionType.Property,
                baseTypes: new[] { ContentMetadataKey.TypeName },
                properties: ContentInstanceProperties(),
                description: "The base type for metadata for content instances.");

        /// <summary>
        /// Thumbnail uses Default indexing, so PropertySchema makes it neither indexable nor
        /// searchable; mimeType is queryable; content is searchable and therefore also indexable.
        /// </summary>
        public static GraphContentTypeDefinition MediaMetadata { get; }
            = GraphContentTypeDefinition.Create(
                name: MediaMetadataKey.TypeName,
                type: GraphContentTypeDefinitionType.Property,
                baseTypes: new[] { InstanceMetadataKey.TypeName },
                properties: new[]
                {
                    GraphPropertyDefinition.String("thumbnail", indexingMode: GraphIndexingMode.Default, required: false),
                    GraphPropertyDefinition.String("mimeType", required: false),
                    GraphPropertyDefinition.String("content", indexingMode: GraphIndexingMode.Searchable, required: false)
                },
                description: "The metadata type for Media instances.");

        /// <summary>
        /// Adds only displayOption, which uses Default indexing and so ends up neither indexable
        /// nor searchable.
        /// </summary>
        public static GraphContentTypeDefinition ItemMetadata { get; }
            = GraphContentTypeDefinition.Create(
                name: ItemMetadataKey.TypeName,
                type: GraphContentTypeDefinitionType.Property,
                baseTypes: new[] { ContentMetadataKey.TypeName },
                properties: new[]
                {
                    GraphPropertyDefinition.String("displayOption", indexingMode: GraphIndexingMode.Default, required: false)
                },
                description: "The metadata type for content when embedded in other content instances.");

        /// <summary>
        /// Returns a new array on each call; this order is the field order handed to
        /// GraphContentTypeDefinition.Create.
        /// </summary>
        private static GraphPropertyDefinition[] ContentProperties()
        {
            return
            [
                ContentMetadataDefinitions.Key,
                ContentMetadataDefinitions.Locale,
                ContentMetadataDefinitions.FallbackForLocale,
                ContentMetadataDefinitions.Version,
                ContentMetadataDefinitions.DisplayName,
                ContentMetadataDefinitions.Url,
                ContentMetadataDefinitions.Types,
                ContentMetadataDefinitions.Published,
                ContentMetadataDefinitions.Expired,
                ContentMetadataDefinitions.Status,
                ContentMetadataDefinitions.Changeset,
                ContentMetadataDefinitions.Container,
                ContentMetadataDefinitions.Created,
                ContentMetadataDefinitions.CreatedBy,
                ContentMetadataDefinitions.LastModified,
                ContentMetadataDefinitions.LastModifiedBy,
                ContentMetadataDefinitions.Locales,
                ContentMetadataDefinitions.Path,
                ContentMetadataDefinitions.SortOrder,
                ContentMetadataDefinitions.Variation,
            ];
        }

        /// <summary>
        /// Six of these entries also appear in ContentProperties for the base type: Locales,
        /// Expired, Container, LastModifiedBy, Path and CreatedBy. Only Owner and RouteSegment are
        /// new here.
        /// </summary>
        private static GraphPropertyDefinition[] ContentInstanceProperties()
        {
            return
            [
                ContentMetadataDefinitions.Locales,
                ContentMetadataDefinitions.Expired,
                ContentMetadataDefinitions.Container,
                ContentMetadataDefinitions.Owner,
                ContentMetadataDefinitions.RouteSegment,
                ContentMetadataDefinitions.LastModifiedBy,
                ContentMetadataDefinitions.Path,
                ContentMetadataDefinitions.CreatedBy,
            ];
        }
    }
}
