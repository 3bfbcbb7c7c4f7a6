/*
 * Stands in for the host's API: EPiServer.SpecializedProperties, the property classes for rich
 * text, content areas, links, URLs, blocks and typed lists, and the link item model.
 */
using EPiServer.Core;

namespace EPiServer.SpecializedProperties;

public class PropertyXhtmlString : PropertyData
{
    public override Type PropertyValueType => typeof(XhtmlString);
    public override bool IsNull => Value is not XhtmlString { IsEmpty: false };
}

public class PropertyContentArea : PropertyData
{
    public override Type PropertyValueType => typeof(ContentArea);
    public ContentArea? ContentArea { get => Value as ContentArea; set => Value = value; }
    public override bool IsNull => ContentArea is not { Items.Count: > 0 };
}

/// <summary>One content area item, as a property of its own.</summary>
public class PropertyContentAreaItem : PropertyData
{
    public PropertyContentAreaItem() { }
    public PropertyContentAreaItem(ContentAreaItem item) => Value = item;
    public override Type PropertyValueType => typeof(ContentAreaItem);
    public ContentAreaItem Item => (ContentAreaItem)Value!;
}

public class PropertyUrl : PropertyData
{
    public override Type PropertyValueType => typeof(Url);
}

public class PropertyLinkItem : PropertyData
{
    public override Type PropertyValueType => typeof(LinkItem);
}

public class PropertyLinkCollection : PropertyData
{
    public override Type PropertyValueType => typeof(LinkItemCollection);
    public override bool IsNull => Value is not LinkItemCollection { Count: > 0 };
}

/// <summary>A block held inline in a property.</summary>
public interface IPropertyBlock
{
    BlockData? Block { get; }
}

public class PropertyBlock : PropertyData, IPropertyBlock
{
    public override Type PropertyValueType => typeof(BlockData);
    public BlockData? Block => Value as BlockData;
}

public class PropertyBlock<T> : PropertyBlock where T : BlockData
{
    public override Type PropertyValueType => typeof(T);
}

public class PropertyContentReferenceList : PropertyList<ContentReference> { }
public class PropertyStringList : PropertyList<string> { }
public class PropertyIntegerList : PropertyList<int> { }
public class PropertyDoubleList : PropertyList<double> { }
public class PropertyDateList : PropertyList<DateTime> { }

/// <summary>Several values picked among check boxes, stored as one comma-separated string.</summary>
public class PropertyCheckBoxList : PropertyMultipleValue { }

/// <summary>Several values picked among the site's settings, stored as one comma-separated string.</summary>
public class PropertyAppSettingsMultiple : PropertyMultipleValue { }

public class LinkItem
{
    public string? Href { get; set; }
    public string? Text { get; set; }
    public string? Title { get; set; }
    public string? Target { get; set; }
}

public class LinkItemCollection : List<LinkItem>
{
}
