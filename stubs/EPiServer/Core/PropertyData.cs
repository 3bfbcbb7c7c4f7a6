/*
 * Stands in for the host's API: EPiServer.Core property values. PropertyData holds one named value
 * of a content item; the subclasses are plain holders typed by the kind of value they keep.
 */
using System.Collections;

namespace EPiServer.Core;

public enum PropertyDataType
{
    Boolean = 0,
    Number = 1,
    FloatNumber = 2,
    PageType = 3,
    PageReference = 4,
    Date = 5,
    String = 6,
    LongString = 7,
    Category = 8,
    LinkCollection = 9,
    ContentReference = 10,
    Json = 11,
    Block = 12,
}

public abstract class PropertyData
{
    private object? _value;

    public string Name { get; set; } = string.Empty;
    public bool IsMetaData { get; set; }
    public int PropertyDefinitionID { get; set; }
    public abstract PropertyDataType Type { get; }
    public abstract Type PropertyValueType { get; }

    public virtual object? Value
    {
        get => _value;
        set => _value = value;
    }

    public virtual bool IsNull => Value is null || (Value is string text && text.Length == 0);
}

/// <summary>The properties of one content item, by case-insensitive name, in the order added.</summary>
public class PropertyDataCollection : IEnumerable<PropertyData>
{
    private readonly List<PropertyData> _items = [];
    private readonly Dictionary<string, PropertyData> _byName = new(StringComparer.OrdinalIgnoreCase);

    public PropertyData? this[string name] => Get(name);

    public int Count => _items.Count;

    public PropertyData? Get(string name) => _byName.GetValueOrDefault(name);

    public void Add(PropertyData property)
    {
        if (!_byName.TryAdd(property.Name, property)) throw new ArgumentException($"Property '{property.Name}' exists.");
        _items.Add(property);
    }

    public IEnumerator<PropertyData> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PropertyString : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.String;
    public override Type PropertyValueType => typeof(string);
    public string? String { get => Value as string; set => Value = value; }
}

public class PropertyLongString : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.LongString;
    public override Type PropertyValueType => typeof(string);
    public string? LongString { get => Value as string; set => Value = value; }
}

public class PropertyNumber : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.Number;
    public override Type PropertyValueType => typeof(int);
    public int Number { get => Value is int n ? n : 0; set => Value = value; }
}

public class PropertyFloatNumber : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.FloatNumber;
    public override Type PropertyValueType => typeof(double);
    public double FloatNumber { get => Value is double d ? d : 0; set => Value = value; }
}

public class PropertyDate : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.Date;
    public override Type PropertyValueType => typeof(DateTime);
    public DateTime Date { get => Value is DateTime d ? d : DateTime.MinValue; set => Value = value; }
}

public class PropertyBoolean : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.Boolean;
    public override Type PropertyValueType => typeof(bool);
    public bool Boolean { get => Value is true; set => Value = value; }
}

public class PropertyJson : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.Json;
    public override Type PropertyValueType => typeof(string);
}

/// <summary>A reference to other content; GuidValue is the permanent link of the referenced item.</summary>
public class PropertyContentReference : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.ContentReference;
    public override Type PropertyValueType => typeof(ContentReference);
    public ContentReference? ContentLink { get => Value as ContentReference; set => Value = value; }
    public Guid GuidValue { get; set; }
    public override bool IsNull => ContentReference.IsNullOrEmpty(ContentLink);
}

public class PropertyPageType : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.PageType;
    public override Type PropertyValueType => typeof(int);
    public int PageTypeID { get => Value is int n ? n : 0; set => Value = value; }
}

public class PropertyCategory : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.Category;
    public override Type PropertyValueType => typeof(CategoryList);
    public CategoryList? Category { get => Value as CategoryList; set => Value = value; }
    public override bool IsNull => Category is not { Count: > 0 };
}

/// <summary>Several values picked from a list, stored as one comma-separated string.</summary>
public class PropertyMultipleValue : PropertyString
{
}

/// <summary>A list of values; ListValues are the elements, PropertyValueType their list type.</summary>
public abstract class PropertyCollection : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.Json;
    public IEnumerable<object?> ListValues => Value is IEnumerable list ? list.Cast<object?>() : [];
    public override bool IsNull => Value is not IList { Count: > 0 };
}

/// <summary>A list of values of one type, stored as JSON.</summary>
public abstract class PropertyList : PropertyCollection
{
}

public class PropertyList<T> : PropertyList
{
    public override Type PropertyValueType => typeof(IList<T>);
    public IList<T>? List { get => Value as IList<T>; set => Value = value; }
}

/// <summary>Names of the categories picked for content.</summary>
public class CategoryList : List<int>
{
    public bool IsEmpty => Count == 0;
}
