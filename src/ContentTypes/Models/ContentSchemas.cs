/*
 * Defines the abstract base schemas that every concrete content type schema hangs under, each
 * built from a synthetic ContentType whose Base is cast from its lower-cased type name. The
 * ContentType list on each schema names its parent schemas, giving the chain Item → Content →
 * Component → Section, Content → Folder, Content → Page → Experience, and Content plus AssetItem →
 * Media → Image or Video. Every property is expression-bodied, so each read builds a fresh schema,
 * and callers can change one instance without affecting the others. Reading a parent's Name to
 * fill ContentType builds that parent and all of its ancestors too.
 */
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using Dalnonix.Graph.Cms.Indexing.Extensions;
using System;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class ContentSchemas
{
    /// <summary>
    /// Gets the content type name for graph types that implement 
    /// <see cref="EPiServer.Core.IContent"/>.
    /// </summary>
    public static ContentSchema Content
        => new(new ContentType
        {
            Name = ContentKeys.Content.TypeName,
            Base = (ContentTypeBase)ContentKeys.Content.TypeName.ToLowerInvariant()
        }, SchemaType.ContentType, null, null)
        {
            // Content is the root: its only parent is the global Item contract, and it is the only
            // schema here that declares the _metadata property.
            Abstract = true,
            ContentType = new(GlobalContracts.Item.Name),
            Description = "The base type for all Content types.",
            Properties = new()
            {
                { "_metadata", MetadataSchemas.ContentMetadataPropertySchema }
            }
        };

    /// <summary>
    /// Gets the content type name for graph types that implement 
    /// <see cref="EPiServer.Core.IComponent"/>.
    /// </summary>
    internal static ContentSchema Component
        => new(new ContentType
        {
            Name = ContentKeys.Component.TypeName,
            Base = (ContentTypeBase)ContentKeys.Component.TypeName.ToLowerInvariant()
        }, SchemaType.ContentType, null, null)
        {
            // Reading Content.Name builds a whole Content schema just to get its name.
            Abstract = true,
            ContentType = new(Content.Name),
            Description = "The base type for all Component types.",
        };

    /// <summary>
    /// Gets the content type name for graph types that implement 
    /// <see cref="EPiServer.Core.IContentFolder"/>.
    /// </summary>
    internal static ContentSchema Folder
        => new(new ContentType
        {
            Name = ContentKeys.Folder.TypeName,
            Base = (ContentTypeBase)ContentKeys.Folder.TypeName.ToLowerInvariant()
        }, SchemaType.ContentType, null, null)
        {
            // Folder sits directly under Content and adds no properties.
            Abstract = true,
            ContentType = new(Content.Name),
            Description = "The base type for all Folder types."
        };

    /// <summary>
    /// Gets the content type name for graph types that derive from 
    /// <see cref="EPiServer.Core.PageData"/>.
    /// </summary>
    internal static ContentSchema Page
        => new(new ContentType
        {
            Name = ContentKeys.Page.TypeName,
            Base = (ContentTypeBase)ContentKeys.Page.TypeName.ToLowerInvariant()
        }, SchemaType.ContentType, null, null)
        {
            // Page sits under Content and is itself the parent of Experience.
            Abstract = true,
            ContentType = new(Content.Name),
            Description = "The base type for all Page types."
        };

    /// <summary>
    /// Gets the content type name for graph types that implement 
    /// <see cref="EPiServer.Core.IContentMedia"/>.
    /// </summary>
    internal static ContentSchema Media
        => new(new ContentType
        {
            Name = ContentKeys.Media.TypeName,
            Base = (ContentTypeBase)ContentKeys.Media.TypeName.ToLowerInvariant()
        }, SchemaType.ContentType, null, null)
        {
            // Media has two parents, Content and the global AssetItem contract, given as a
            // collection expression.
            Abstract = true,
            ContentType = new([Content.Name, GlobalContracts.AssetItem.Name]),
            Description = "The base type for all Media types.",
        };

    /// <summary>
    /// Gets the content type name for graph types that implement 
    /// <see cref="EPiServer.Core.IContentImage"/>.
    /// </summary>
    internal static ContentSchema Image
        => new(new ContentType
        {
            Name = ContentKeys.Image.TypeName,
            Base = (ContentTypeBase)ContentKeys.Image.TypeName.ToLowerInvariant()
        }, SchemaType.ContentType, null, null)
        {
            // Image joins Media with the global ImageItem contract, so one read of Image builds
            // the Image, Media and Content schemas, three in all.
            Abstract = true,
            ContentType = new([Media.Name, GlobalContracts.ImageItem.Name]),
            Description = "The base type for all Image types.",
        };

    /// <summary>
    /// Gets the content type name for graph types that implement 
    /// <see cref="EPiServer.Core.IContentVideo"/>.
    /// </summary>
    internal static ContentSchema Video
        => new(new ContentType
        {
            Name = ContentKeys.Video.TypeName,
            Base = (ContentTypeBase)ContentKeys.Video.TypeName.ToLowerInvariant()
        }, SchemaType.ContentType, null, null)
        {
            // Unlike Image, Video adds no global contract beside Media.
            Abstract = true,
            ContentType = new(Media.Name),
            Description = "The base type for all Video types.",
        };

    /// <summary>
    /// Gets the content type name for graph types that are 
    /// visual builder experiences.
    /// </summary>
    internal static ContentSchema Experience
        => new(new ContentType
        {
            Name = ContentKeys.Experience.TypeName,
            Base = (ContentTypeBase)ContentKeys.Experience.TypeName.ToLowerInvariant()
        }, SchemaType.ContentType, null, null)
        {
            // Experience sits under Page and declares a block-typed composition property whose
            // item type is the CompositionStructureNode schema, with standard indexing.
            Abstract = true,
            ContentType = new(Page.Name),
            Description = "The base type for all Experience types.",
            Properties = new()
            {
                {
                    "composition", new(new EPiServer.DataAbstraction.PropertyDefinition
                    {
                        Type = new PropertyDefinitionType
                        {
                            DataType = EPiServer.Core.PropertyDataType.Block
                        },
                        ItemTypeReference = new()
                        {
                            Name = CompositionSchemas.CompositionStructureNode.Name
                        },
                        IndexingType = EPiServer.DataAbstraction.IndexingType.Standard
                    })
                }
            }
        };

    /// <summary>
    /// Gets the content type name for graph types that implement <see cref="EPiServer.Core.IContent"/>.
    /// that are a visual builder section.
    /// </summary>
    internal static ContentSchema Section
        => new(new ContentType
        {
            Name = ContentKeys.Section.TypeName,
            Base = (ContentTypeBase)ContentKeys.Section.TypeName.ToLowerInvariant()
        }, SchemaType.ContentType, null, null)
        {
            // Section repeats the Experience composition definition but sits under Component, so
            // both page-like experiences and component-like sections carry a composition.
            Abstract = true,
            ContentType = new(Component.Name),
            Description = "The base type for all Section types.",
            Properties = new ()
            {
                { "composition", new (new EPiServer.DataAbstraction.PropertyDefinition()
                {
                    Type = new PropertyDefinitionType
                    {
                        DataType = EPiServer.Core.PropertyDataType.Block
                    },
                    ItemTypeReference = new ()
                    {
                        Name = CompositionSchemas.CompositionStructureNode.Name
                    },
                    IndexingType = EPiServer.DataAbstraction.IndexingType.Standard
                }) }
            }
        };
}
