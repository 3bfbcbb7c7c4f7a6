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
    public string Name { get; set; } = string.Empty;
    public bool IsMetaData { get; set; }
    public int PropertyDefinitionID { get; set; }
    public abstract Type PropertyValueType { get; }

    public object? Value { get; set; }

    public virtual bool IsNull => Value is null || (Value is string text && text.Length == 0);
}

/// <summary>The properties of one content item, by case-insensitive name, in the order added.</summary>
public class PropertyDataCollection : IEnumerable<PropertyData>
{
    private readonly List<PropertyData> _items = [];
    private readonly Dictionary<string, PropertyData> _byName = new(StringComparer.OrdinalIgnoreCase);

    public PropertyData? this[string name] => Get(name);

    public PropertyData? Get(string name) => _byName.GetValueOrDefault(name);

    /// <summary>The value of the named property when it is set and of type T.</summary>
    public bool TryGetPropertyValue<T>(string name, out T value)
    {
        var found = Get(name)?.Value is T typed;
        value = found ? (T)Get(name)!.Value! : default!;
        return found;
    }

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
    public override Type PropertyValueType => typeof(string);
    public string? String { get => Value as string; set => Value = value; }
}

public class PropertyLongString : PropertyData
{
    public override Type PropertyValueType => typeof(string);
    public string? LongString { get => Value as string; set => Value = value; }
}

public class PropertyNumber : PropertyData
{
    public override Type PropertyValueType => typeof(int);
    public int Number { get => Value is int n ? n : 0; set => Value = value; }
}

public class PropertyFloatNumber : PropertyData
{
    public override Type PropertyValueType => typeof(double);
    public double FloatNumber { get => Value is double d ? d : 0; set => Value = value; }
}

public class PropertyDate : PropertyData
{
    public override Type PropertyValueType => typeof(DateTime);
    public DateTime Date { get => Value is DateTime d ? d : DateTime.MinValue; set => Value = value; }
}

public class PropertyBoolean : PropertyData
{
    public override Type PropertyValueType => typeof(bool);
}

public class PropertyJson : PropertyData
{
    public override Type PropertyValueType => typeof(string);
}

/// <summary>A reference to other content; GuidValue is the permanent link of the referenced item.</summary>
public class PropertyContentReference : PropertyData
{
    public override Type PropertyValueType => typeof(ContentReference);
    public Guid GuidValue { get; set; }
    public override bool IsNull => ContentReference.IsNullOrEmpty(Value as ContentReference);
}

public class PropertyPageType : PropertyData
{
    public override Type PropertyValueType => typeof(int);
}

public class PropertyCategory : PropertyData
{
    public override Type PropertyValueType => typeof(CategoryList);
    public override bool IsNull => Value is not CategoryList { Count: > 0 };
}

/// <summary>Several values picked from a list, stored as one comma-separated string.</summary>
public class PropertyMultipleValue : PropertyString
{
}

/// <summary>A list of values; ListValues are the elements, PropertyValueType their list type.</summary>
public abstract class PropertyCollection : PropertyData
{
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
}

/// <summary>Names of the categories picked for content.</summary>
public class CategoryList : List<int>
{
    public bool IsEmpty => Count == 0;
}
