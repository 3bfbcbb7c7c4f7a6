/*
 * Built-in abstract schema types that describe a composition tree. CompositionNode is the abstract
 * base, with string fields and a displaySettings list of CompositionDisplaySetting entries.
 * CompositionComponentNode and CompositionStructureNode name it as their base type. Both also
 * carry a component typed by the _Component interface name from ContentKeys. The structure node's
 * nodes list refers back to the node interface, so structures nest.
 */
namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class CompositionSchemas
{
    /// <summary>
    /// Expression-bodied, so each access builds a new set; it holds both names of each key, e.g.
    /// "CompositionNode" and "ICompositionNode".
    /// </summary>
    public static HashSet<string> AllCompositionTypeKeys =>
        [
            CompositionNodeKey.TypeName, CompositionNodeKey.InterfaceName
            , CompositionComponentNodeKey.TypeName, CompositionComponentNodeKey.InterfaceName
            , CompositionStructureNodeKey.TypeName, CompositionStructureNodeKey.InterfaceName
            , CompositionDisplaySettingKey.TypeName, CompositionDisplaySettingKey.InterfaceName
        ];

    /// <summary>
    /// These keys are declared before the definitions that read them, because static initializers
    /// run in textual order and a definition placed above them would see null keys.
    /// </summary>
    public static readonly AbstractSchemaKey CompositionNodeKey = new("CompositionNode");
    public static readonly AbstractSchemaKey CompositionComponentNodeKey = new("CompositionComponentNode");
    public static readonly AbstractSchemaKey CompositionStructureNodeKey = new("CompositionStructureNode");
    public static readonly AbstractSchemaKey CompositionDisplaySettingKey = new("CompositionDisplaySetting");

    #region Content Types

    /// <summary>
    /// The only one of the four definitions here not marked abstract; it is the element type of
    /// CompositionNode's displaySettings list.
    /// </summary>
    public static GraphContentTypeDefinition CompositionDisplaySetting { get; } = GraphContentTypeDefinition.Create
    (
        CompositionDisplaySettingKey.TypeName
        , GraphContentTypeDefinitionType.Property
        , properties:
        [
            GraphPropertyDefinition.String("key")
            , GraphPropertyDefinition.String("value")
        ]
        , description: "Represents a display setting for a node in a composition"
    );

    public static GraphContentTypeDefinition CompositionNode { get; } = GraphContentTypeDefinition.Create
    (
        CompositionNodeKey.TypeName
        , GraphContentTypeDefinitionType.Property
        , properties:
        [
            GraphPropertyDefinition.String("type")
            , GraphPropertyDefinition.String("nodeType")
            , GraphPropertyDefinition.String("layoutType")
            , GraphPropertyDefinition.String("displayName")
            , GraphPropertyDefinition.String("key")
            , GraphPropertyDefinition.String("displayTemplateKey")
            , GraphPropertyDefinition.ComponentList("displaySettings", CompositionDisplaySettingKey.TypeName)
        ]
        , isAbstract: true
        , description: "Represents a node in a composition"
    );

    public static GraphContentTypeDefinition CompositionComponentNode { get; } = GraphContentTypeDefinition.Create
    (
        CompositionComponentNodeKey.TypeName
        , GraphContentTypeDefinitionType.Property
        , baseTypes: [CompositionNodeKey.TypeName]
        , properties: [GraphPropertyDefinition.Component("component", ContentKeys.Component.InterfaceName)]
        , isAbstract: true
        , description: "Represents a component node in a composition."
    );

    /// <summary>
    /// The nodes list uses the interface name "ICompositionNode", so either node kind can appear as
    /// a child, forming a recursive tree.
    /// </summary>
    public static GraphContentTypeDefinition CompositionStructureNode { get; } = GraphContentTypeDefinition.Create
    (
        CompositionStructureNodeKey.TypeName
        , GraphContentTypeDefinitionType.Property
        , baseTypes: [CompositionNodeKey.TypeName]
        , properties:
        [
            GraphPropertyDefinition.ComponentList("nodes", CompositionNodeKey.InterfaceName)
            , GraphPropertyDefinition.Component("component", ContentKeys.Component.InterfaceName)
        ]
        , isAbstract: true
        , description: "Represents a structural node in a composition."
    );

    #endregion
}
