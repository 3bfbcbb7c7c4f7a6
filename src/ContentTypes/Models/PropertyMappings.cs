/*
 * Lists the property classes that drive list detection, indexing and item-type choice in
 * PropertySchema. Every set is tested with IsAssignableFrom, so subclasses of these classes match
 * too.
 */
using System;
using System.Collections.Generic;
using EPiServer.SpecializedProperties;
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class PropertyMappings
{
    /// <summary>
    /// Only these JSON-backed classes keep their own indexing setting; any other property whose
    /// data type is Json becomes neither searchable nor indexable.
    /// </summary>
    public static HashSet<Type> BuiltInJsonTypes { get; } =
    [
        typeof(PropertyContentReferenceList),
        typeof(PropertyStringList),
        typeof(PropertyIntegerList),
        typeof(PropertyDateList),
        typeof(PropertyDoubleList)
    ];

    /// <summary>
    /// The spread copies the members of BuiltInJsonTypes when this set is built, so this
    /// declaration must stay after BuiltInJsonTypes, and later additions to that set do not show up
    /// here.
    /// </summary>
    public static HashSet<Type> PublicListTypes { get; } =
    [
        ..BuiltInJsonTypes,
        typeof(PropertyLinkCollection),
        typeof(PropertyContentArea),
        typeof(PropertyCheckBoxList),
        typeof(PropertyCategory),
        typeof(PropertyAppSettingsMultiple)
    ];

    // Content references & content areas & blocks & urls & richtext & linkcollections
    public static HashSet<Type> IndexedAsComponents { get; } =
    [
        typeof(PropertyContentReferenceList),
        typeof(PropertyContentReference),
        typeof(PropertyLinkItem),
        typeof(PropertyLinkCollection),
        typeof(PropertyContentArea),
        typeof(PropertyContentAreaItem),
        typeof(PropertyBlock),
        typeof(PropertyUrl),
        typeof(PropertyXhtmlString)
    ];

    /// <summary>
    /// PropertySchema takes the first entry whose class matches, so order decides overlaps. The
    /// string is the item type only, and list brackets are added separately; for example,
    /// PropertyStringList yields String, which is then wrapped as a list.
    /// </summary>
    public static List<(Type DefinitionType, string GraphType)> CustomMappingsToItemType { get; } =
    [
        (typeof(PropertyContentReferenceList), "ContentReference"),
        (typeof(PropertyStringList), "String"),
        (typeof(PropertyIntegerList), "Int"),
        (typeof(PropertyDateList), "DateTime"),
        (typeof(PropertyDoubleList), "Float"),
        (typeof(PropertyLinkCollection), "Link"),
        (typeof(PropertyLinkItem), "Link"),
        (typeof(PropertyContentArea), ContentKeys.Content.InterfaceName),
        (typeof(PropertyContentAreaItem), ContentKeys.Content.InterfaceName),
        (typeof(PropertyUrl), "ContentUrl"),
    ];
}
