/*
 * Converts a visual builder composition tree into LayoutNode models by recursion. For each node,
 * ConvertAsync first maps any block the node carries into an IndexedComponent through
 * ContentAreaItemMapper. It then builds a ComponentNode for "component" nodes and a StructureNode
 * for every other node type, converting child nodes depth-first in their original order. A node's
 * type name comes from the mapped component's first metadata type. When that is missing, it comes
 * from the content type of a section's data, or of the current content for an experience.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using EPiServer.VisualBuilder.Compositions;
using Dalnonix.Graph.Cms.Content.Mapping;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Models.Experiences;

internal class LayoutConverter
{
    private readonly MappedContentTypeRepository _contentTypeRepository;
    private readonly ContentAreaItemMapper _contentAreaItemMapper;
    /// <summary>
    /// Property definition type for PropertyContentAreaItem, loaded once in the constructor and
    /// used as the CurrentProperty type whenever a block is mapped.
    /// </summary>
    private readonly PropertyDefinitionType _contentAreaItemType;

    public LayoutConverter(MappedContentTypeRepository contentTypeRepository, ContentAreaItemMapper contentAreaItemMapper, IPropertyDefinitionTypeRepository propertyDefinitionTypeRepository)
    {
        _contentTypeRepository = contentTypeRepository;
        _contentAreaItemMapper = contentAreaItemMapper;
        _contentAreaItemType = propertyDefinitionTypeRepository.Load(typeof(PropertyContentAreaItem));
    }

    /// <summary>
    /// topLevel is true only when the caller passes it; recursive calls use the default false,
    /// which turns IncludeInstanceMetadata on for child components.
    /// </summary>
    public async Task<LayoutNode> ConvertAsync(CompositionNode compositionNode, PropertyMappingContext context, bool topLevel = false, CancellationToken cancellationToken = default)
    {
        var (composition, component) = await ConvertComponentAsync(compositionNode, context, topLevel, cancellationToken);

        // Only "component" nodes become ComponentNode, which has no child list; every other node
        // type becomes a StructureNode.
        if (composition.NodeType == "component")
        {
            // Here the composition's own name wins over the component's display name, while the
            // StructureNode below prefers the component's name, so swapping the order changes
            // which name is indexed.
            return new ComponentNode
            {
                DisplayName = composition.Name ?? component?.Metadata?.DisplayName,
                Key = composition.Key,
                Type = GetCompositionNodeTypeName(),
                NodeType = composition.NodeType.ToString(),
                DisplayTemplateKey = composition.DisplayTemplateKey,
                DisplaySettings = ConvertDisplaySettings(composition.DisplaySettings),
                Component = component
            };
        }

        // LayoutType is kept only for SectionNode and Composition nodes and is null for other
        // structure nodes.
        var node = new StructureNode
        {
            DisplayName = component?.Metadata?.DisplayName ?? composition.Name,
            Key = composition.Key,
            Type = GetCompositionNodeTypeName(),
            NodeType = composition.NodeType.ToString(),
            LayoutType = composition is SectionNode || composition is Composition ? composition.LayoutType : null,
            DisplayTemplateKey = composition.DisplayTemplateKey,
            DisplaySettings = ConvertDisplaySettings(composition.DisplaySettings),
            Component = component
        };

        // Structure nodes with a null Nodes list and non-structure nodes get an empty array, so
        // the serialized nodes field is never null.
        if (composition is EPiServer.VisualBuilder.Compositions.StructureNode { Nodes: not null } sn)
        {
            node.Nodes = await ConvertNodesAsync(sn.Nodes, context, cancellationToken);
        }
        else
        {
            node.Nodes = Array.Empty<LayoutNode>();
        }

        return node;

        // Children are awaited one at a time, so the output keeps their order and cancellation is
        // checked before each child.
        async Task<IList<LayoutNode>> ConvertNodesAsync(IEnumerable<CompositionNode> compositionNodes, PropertyMappingContext context, CancellationToken cancellationToken)
        {
            var layoutNodes = new List<LayoutNode>();
            foreach (var c in compositionNodes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                layoutNodes.Add(
                    await ConvertAsync(c, context, cancellationToken: cancellationToken));
            }
            return layoutNodes;
        }

        // A null settings dictionary yields an empty sequence rather than null; the Select is
        // lazy, so DisplaySetting objects are created only when the result is enumerated.
        IEnumerable<DisplaySetting> ConvertDisplaySettings(IDictionary<string, string> displaySettings) => displaySettings?.Select(s => new DisplaySetting(s.Key, s.Value)) ?? Enumerable.Empty<DisplaySetting>();

        // Returns the node unchanged with its mapped component; the component stays null when the
        // node carries no block, such as a component node whose content is not BlockData, or any
        // other node type.
        async Task<(CompositionNode, IndexedComponent)> ConvertComponentAsync(CompositionNode compositionNode, PropertyMappingContext context, bool topLevel, CancellationToken cancellationToken)
        {
            IndexedComponent? component = null;
            switch (compositionNode) 
            {
                case EPiServer.VisualBuilder.Compositions.ComponentNode cn when cn.Component is BlockData block:
                {
                    // A block that is also IContent is shared content and is referenced by its
                    // ContentLink. A block that is not IContent is inline, so it is passed
                    // directly, with the node's name in the data-inlineblockname render setting.
                    var contentAreaItem = (block as IContent) is { } content
                        ? new ContentAreaItem
                        {
                            ContentLink = content.ContentLink,
                        } 
                        : new ContentAreaItem
                        {
                            InlineBlock = block,
                            RenderSettings = new Dictionary<string, string>
                            {
                                ["data-inlineblockname"] = compositionNode.Name
                            }
                        };
                    
                    // CurrentStack is reset to an empty list for each component. CurrentProperty
                    // gets a bare definition of the content-area-item type, so the mapper handles
                    // the block as a single content area item.
                    component = await _contentAreaItemMapper.MapToModelAsync(
                        new PropertyContentAreaItem(contentAreaItem),
                        context with
                        {
                            CurrentStack = [],
                            CurrentProperty = new PropertyDefinition
                            {
                                Type = _contentAreaItemType,
                            },
                            IncludeInstanceMetadata = !topLevel
                        }, cancellationToken);
                    break;
                }

                // Sections carry their block in SectionData and are mapped exactly as component
                // nodes are.
                case SectionNode { SectionData: BlockData block }:
                {
                    var contentAreaItem = (block as IContent) is { } content
                        ? new ContentAreaItem
                        {
                            ContentLink = content.ContentLink,
                        }
                        : new ContentAreaItem
                        {
                            InlineBlock = block,
                            RenderSettings = new Dictionary<string, string>
                            {
                                ["data-inlineblockname"] = compositionNode.Name
                            }
                        };
                    
                    component = await _contentAreaItemMapper.MapToModelAsync(new PropertyContentAreaItem(contentAreaItem), context with
                    {
                        CurrentStack = [],
                        CurrentProperty = new PropertyDefinition
                        {
                            Type = _contentAreaItemType,
                        },
                        IncludeInstanceMetadata = !topLevel
                    }, cancellationToken);
                    break;
                }
            }

            return (compositionNode, component);
        }

        // Reads the component and compositionNode captured from the enclosing call, so it must run
        // only after ConvertComponentAsync has assigned component.
        string GetCompositionNodeTypeName()
        {
            var name = component?.Metadata?.Types?.FirstOrDefault();
            // For example, a section whose component has no metadata types falls back to its
            // SectionData content type ID, and an experience uses the current content's type. Any
            // other node type keeps the null or empty name.
            if (string.IsNullOrEmpty(name))
            {
                // Underlying content type could not be resolved, inferring from composition schema instead
                var contentTypeId = compositionNode.NodeType.ToLowerInvariant() switch
                {
                    "section" when compositionNode is SectionNode section => section.SectionData?.ContentTypeID,
                    "experience" => context.CurrentContent.ContentTypeID,
                    _ => null
                };

                if (contentTypeId is not null)
                {
                    // If the repository has no type for the ID, the earlier null or empty name is
                    // kept.
                    name = _contentTypeRepository.Get(contentTypeId.Value)?.Name ?? name;
                }
            }
            return name;
        }
    }
}
