/*
 * Builds the fixed schema definitions that the CMS publishes. The abstract base types form a tree:
 * Content derives from the global item and changeset contracts; Page, Component, Folder and Media
 * derive from Content; Image and Video from Media; Experience from Page; and Section from
 * Component. Alongside these sit the property shapes for rich text, references, URLs and links.
 * Most definitions are made once per instance by property initializers, while Page and the
 * optional PageMetadata come from CmsFeatureOptions in the constructor. CmsSchemas,
 * GlobalContractSchemas and PropertyTypeDefinitions gather these, together with GlobalContracts,
 * MetadataSchemas and CompositionSchemas entries, into a new array on each read.
 */
using EPiServer.Cms.Shell.UI.Configurations;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Constants;

// ReSharper disable once CheckNamespace
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal class GraphContentTypeDefinitions
{
    // Interfaces and base classes
    internal GraphContentTypeDefinition Content { get; } =
        GraphContentTypeDefinition.CreateAbstract(
            ContentKeys.Content.TypeName,
            [GlobalContractKeys.Item.TypeName, GlobalContractKeys.ChangesetItem.TypeName],
            [MetadataSchemas.ContentMetadataProperty],
            "The base type for all Content types.");

    /// <summary>
    /// Null properties give an empty set, so Component adds nothing beyond what it inherits from
    /// Content.
    /// </summary>
    internal GraphContentTypeDefinition Component { get; } =
        GraphContentTypeDefinition.CreateAbstract(
            ContentKeys.Component.TypeName,
            [ContentKeys.Content.TypeName],
            null,
            description: "The base type for all Component types.");

    internal GraphContentTypeDefinition Folder { get; } =
        GraphContentTypeDefinition.CreateAbstract(
            ContentKeys.Folder.TypeName,
            [ContentKeys.Content.TypeName],
            null,
            description: "The base type for all Folder types.");

    /// <summary>
    /// Media also takes on the asset item contract; with no properties argument its set is empty.
    /// </summary>
    internal GraphContentTypeDefinition Media { get; } =
        GraphContentTypeDefinition.CreateAbstract(
            ContentKeys.Media.TypeName,
            [ContentKeys.Content.TypeName, GlobalContractKeys.AssetItem.TypeName],
            description: "The base type for all Media types.");

    internal GraphContentTypeDefinition Image { get; } =
        GraphContentTypeDefinition.CreateAbstract(
            ContentKeys.Image.TypeName,
            [ContentKeys.Media.TypeName, GlobalContractKeys.ImageItem.TypeName],
            description: "The base type for all Image types.");

    internal GraphContentTypeDefinition Video { get; } =
        GraphContentTypeDefinition.CreateAbstract(
            ContentKeys.Video.TypeName,
            [ContentKeys.Media.TypeName],
            null,
            description: "The base type for all Video types.");

    /// <summary>
    /// Experience derives from Page, so it also inherits the page metadata property when the
    /// feature flag adds it. Its composition property names the composition structure node type by
    /// string.
    /// </summary>
    internal GraphContentTypeDefinition Experience { get; } =
        GraphContentTypeDefinition.CreateAbstract(
            ContentKeys.Experience.TypeName,
            [ContentKeys.Page.TypeName],
            [GraphPropertyDefinition.Component("composition", CompositionSchemas.CompositionStructureNodeKey.TypeName, false)],
            "The base type for all Experience types.");

    /// <summary>
    /// Has the same composition property as Experience but derives from Component, so page metadata
    /// never reaches it.
    /// </summary>
    internal GraphContentTypeDefinition Section { get; } =
        GraphContentTypeDefinition.CreateAbstract(
            ContentKeys.Section.TypeName,
            [ContentKeys.Component.TypeName],
            [GraphPropertyDefinition.Component("composition", CompositionSchemas.CompositionStructureNodeKey.TypeName, false)],
            "The base type for all Section types.");

    // Property component
    internal GraphContentTypeDefinition RichText { get; } = GraphContentTypeDefinition.Create(
        "RichText",
        GraphContentTypeDefinitionType.Property,
        properties:
        [
            GraphPropertyDefinition.String("html", GraphIndexingMode.Queryable, true),
            GraphPropertyDefinition.Json("json", true)
        ],
        description: "Contains rich text formatted as html and as structured json.");
    
    /// <summary>
    /// Same shape as RichText, except that html is Searchable instead of Queryable.
    /// </summary>
    internal GraphContentTypeDefinition SearchableRichText { get; } = GraphContentTypeDefinition.Create(
        "SearchableRichText",
        GraphContentTypeDefinitionType.Property,
        properties:
        [
            GraphPropertyDefinition.String("html", GraphIndexingMode.Searchable, true),
            GraphPropertyDefinition.Json("json", true)
        ],
        description: "Contains searchable rich text formatted as html and as structured json.");

    /// <summary>
    /// The url property names ContentUrl by a literal string, so renaming that definition means
    /// changing this string and the one in Link.
    /// </summary>
    internal GraphContentTypeDefinition ContentReference { get; } = GraphContentTypeDefinition.Create(
        "ContentReference",
        GraphContentTypeDefinitionType.Property,
        properties:
        [
            GraphPropertyDefinition.String("key", GraphIndexingMode.Queryable, true),
            GraphPropertyDefinition.Component("url", "ContentUrl", true)
        ],
        description: "Defines a reference to a content instance.");

    internal GraphContentTypeDefinition ContentUrl { get; } = GraphContentTypeDefinition.Create(
        "ContentUrl",
        GraphContentTypeDefinitionType.Property,
        properties:
        [
            GraphPropertyDefinition.String("type", GraphIndexingMode.Queryable, true),
            GraphPropertyDefinition.String("default", GraphIndexingMode.Queryable, false),
            GraphPropertyDefinition.String("hierarchical", GraphIndexingMode.Queryable, false),
            GraphPropertyDefinition.String("internal", GraphIndexingMode.Queryable, false),
            GraphPropertyDefinition.String("graph", GraphIndexingMode.Queryable, false),
            GraphPropertyDefinition.String("base", GraphIndexingMode.Queryable, false),
        ],
        description: "Defines a content url to a content instance.");
    
    /// <summary>
    /// Reuses ContentUrl for its url property; text is Searchable while title and target are
    /// Queryable.
    /// </summary>
    internal GraphContentTypeDefinition Link { get; } = GraphContentTypeDefinition.Create(
        "Link",
        GraphContentTypeDefinitionType.Property,
        properties:
        [
            GraphPropertyDefinition.Component("url", "ContentUrl", true),
            GraphPropertyDefinition.String("title", GraphIndexingMode.Queryable, false),
            GraphPropertyDefinition.String("text", GraphIndexingMode.Searchable, false),
            GraphPropertyDefinition.String("target", GraphIndexingMode.Queryable, false)
        ],
        description: "Component that represents an anchor link");
    
    /// <summary>
    /// Property initializers have already run by the time this body starts, and the getter-only
    /// Page and PageMetadata can be set only here. The options are read once, so later option
    /// changes do not affect this instance.
    /// </summary>
    public GraphContentTypeDefinitions(IOptions<CmsFeatureOptions> cmsFeatureOptions)
    {
        // With the flag on, PageMetadata is built and Page gets a _pageMetadata component
        // property. With it off, PageMetadata stays null and Page gets an empty property set from
        // the null pageProperties.
        var visibleInMenuFlag = cmsFeatureOptions.Value.SectionsVisibility.VisibleInMenuProperty;

        IEnumerable<GraphPropertyDefinition>? pageProperties = null;

        if (visibleInMenuFlag)
        {
            // The name "_PageMetadata" must match the type name used by the _pageMetadata property
            // just below.
            PageMetadata = GraphContentTypeDefinition.Create(
                "_PageMetadata",
                GraphContentTypeDefinitionType.Property,
                properties:
                [
                    GraphPropertyDefinition.Boolean("visibleInMenu", GraphIndexingMode.Queryable, false)
                ],
                description: "Page-specific metadata properties.");
            
            pageProperties =
            [
                GraphPropertyDefinition.Component("_pageMetadata", "_PageMetadata", false)
            ];
        }
        
        // Built after the branch so that it picks up whatever pageProperties ended up holding.
        Page = GraphContentTypeDefinition.CreateAbstract(
            ContentKeys.Page.TypeName,
            [ContentKeys.Content.TypeName],
            pageProperties,
            "The base type for all Page types.");
    }

    internal GraphContentTypeDefinition Page { get; }
    
    /// <summary>
    /// Null when the visible-in-menu flag is off, so readers must check it, as CmsSchemas does.
    /// </summary>
    internal GraphContentTypeDefinition? PageMetadata { get; }

    /// <summary>
    /// Builds a new list on every read, so callers may change the returned array without affecting
    /// later reads.
    /// </summary>
    internal GraphContentTypeDefinition[] CmsSchemas
    {
        get
        {
            var list = new List<GraphContentTypeDefinition>
            {
                GlobalContracts.Item,
                GlobalContracts.AssetItem,
                GlobalContracts.ImageItem,
                GlobalContracts.ChangesetItem,
                Content,
                Component,
                Media,
                Page,
                Image,
                Video,
                Folder,
                Experience,
                Section,
                MetadataSchemas.ContentMetadata,
                MetadataSchemas.InstanceMetadata,
                MetadataSchemas.MediaMetadata,
                MetadataSchemas.ItemMetadata,
                CompositionSchemas.CompositionDisplaySetting,
                CompositionSchemas.CompositionNode,
                CompositionSchemas.CompositionStructureNode,
                CompositionSchemas.CompositionComponentNode,
                GlobalContracts.Metadata,
                GlobalContracts.ImageMetadata,
                GlobalContracts.AssetMetadata,
                GlobalContracts.ChangesetMetadata
            };

            // Added last and only when it exists, matching Page's _pageMetadata property, which
            // names it and is created under the same flag.
            if (PageMetadata is not null)
                list.Add(PageMetadata);

            return list.ToArray();
        }
    }
    
    /// <summary>
    /// Holds just the GlobalContracts entries of CmsSchemas, in a slightly different order:
    /// AssetMetadata comes before ImageMetadata here.
    /// </summary>
    internal GraphContentTypeDefinition[] GlobalContractSchemas =>
    [
        GlobalContracts.Item,
        GlobalContracts.AssetItem,
        GlobalContracts.ImageItem,
        GlobalContracts.ChangesetItem,

        GlobalContracts.Metadata,
        GlobalContracts.AssetMetadata,
        GlobalContracts.ImageMetadata,
        GlobalContracts.ChangesetMetadata,

    ];

    /// <summary>
    /// The property shapes are not part of CmsSchemas; this is the list that gathers them. Each
    /// read returns a new array.
    /// </summary>
    internal GraphContentTypeDefinition[] PropertyTypeDefinitions =>
    [
        RichText,
        SearchableRichText,
        ContentReference,
        ContentUrl,
        Link
    ];
}
