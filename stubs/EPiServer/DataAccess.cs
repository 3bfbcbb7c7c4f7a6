/*
 * Stands in for the host's API: EPiServer.DataAccess.Internal, the converters that turn property
 * values into what is stored; the stand-in stores every value as JSON text.
 */
using System.Text.Json;
using EPiServer.Core;

namespace EPiServer.DataAccess.Internal;

public class PropertyValueConverterContext
{
}

/// <summary>A property value in its stored form.</summary>
public class PropertyValue
{
    public string? LongString { get; set; }
}

public interface IPropertyValueConverter
{
    PropertyValue GetValue(PropertyData property, PropertyValueConverterContext context);
}

public class PropertyValueConverterFactory
{
    public virtual IPropertyValueConverter Get(Type propertyType) => JsonValueConverter.Instance;

    private sealed class JsonValueConverter : IPropertyValueConverter
    {
        public static readonly JsonValueConverter Instance = new();

        public PropertyValue GetValue(PropertyData property, PropertyValueConverterContext context)
            => new() { LongString = property.Value is null ? null : JsonSerializer.Serialize(property.Value) };
    }
}
