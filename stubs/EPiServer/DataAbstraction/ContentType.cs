/*
 * Stands in for the host's API: EPiServer.DataAbstraction content types and their property
 * definitions (plain models), the base-type value ContentTypeBase, and the repositories that
 * load them.
 */
using System.Diagnostics.CodeAnalysis;
using EPiServer.Core;

namespace EPiServer.DataAbstraction;

/// <summary>The kind of content a type makes ("Page", "Block", "Media", ...), compared ignoring case.</summary>
public readonly struct ContentTypeBase : IEquatable<ContentTypeBase>
{
    public static readonly ContentTypeBase Page = new("Page");
    public static readonly ContentTypeBase Block = new("Block");
    public static readonly ContentTypeBase Media = new("Media");
    public static readonly ContentTypeBase Image = new("Image");
    public static readonly ContentTypeBase Video = new("Video");
    public static readonly ContentTypeBase Folder = new("Folder");

    private readonly string? _value;

    public ContentTypeBase(string value) => _value = value;

    public bool Equals(ContentTypeBase other) => string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
    public override bool Equals([NotNullWhen(true)] object? obj) => obj is ContentTypeBase other && Equals(other);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
    public override string ToString() => _value ?? string.Empty;

    public static bool operator ==(ContentTypeBase left, ContentTypeBase right) => left.Equals(right);
    public static bool operator !=(ContentTypeBase left, ContentTypeBase right) => !left.Equals(right);
    public static implicit operator ContentTypeBase(string value) => new(value);
}

public class ContentType
{
    public int ID { get; set; }
    public Guid GUID { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public ContentTypeBase Base { get; set; }
    /// <summary>The CLR model of the type, when it comes from code.</summary>
    public Type? ModelType { get; set; }
    /// <summary>Who defined the type (empty for types from code).</summary>
    public string? Source { get; set; }
    public bool IsContract { get; set; }
    public bool IsNew => ID == 0;
    public IList<ContentType> Contracts { get; set; } = new List<ContentType>();
    public List<PropertyDefinition> PropertyDefinitions { get; set; } = [];
}

public class PageType : ContentType
{
    public PageType() => Base = ContentTypeBase.Page;
}

public enum PropertyDefinitionKind
{
    Value = 0,
    List = 1,
}

public enum IndexingType
{
    Default = 0,
    Queryable = 1,
    Searchable = 2,
    Disabled = 3,
    None = 4,
}

public class PropertyDefinition
{
    public int ID { get; set; }
    public string Name { get; set; } = string.Empty;
    public PropertyDefinitionType Type { get; set; } = new();
    public PropertyDefinitionKind Kind { get; set; }
    /// <summary>The content type of a block property, or of the items of a list.</summary>
    public ContentType? ItemTypeReference { get; set; }
    public IndexingType IndexingType { get; set; }
    public bool Required { get; set; }
    public bool IsSystemProperty { get; set; }

    public PropertyDefinition CreateWritableClone() => (PropertyDefinition)MemberwiseClone();
}

/// <summary>The kind of value a property holds, and the PropertyData class that holds it.</summary>
public class PropertyDefinitionType
{
    public int ID { get; set; }
    public string? Name { get; set; }
    public PropertyDataType DataType { get; set; }
    public Type DefinitionType { get; set; } = typeof(PropertyData);
}

public interface IContentTypeRepository
{
    ContentType? Load(int id);
    ContentType? Load(Guid guid);
    ContentType? Load(string name);
    ContentType? Load(Type modelType);
    IEnumerable<ContentType> List();
}

public interface IPropertyDefinitionRepository
{
    PropertyDefinition? Load(int id);
}

public interface IPropertyDefinitionTypeRepository
{
    PropertyDefinitionType? Load(PropertyDataType dataType);
    PropertyDefinitionType? Load(Type definitionType);
}
