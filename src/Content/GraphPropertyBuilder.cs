/*
 * Builds the property dictionary of one component for ContentBuilder and GraphComponentListBuilder.
 * Each property name is looked up in the component's schema, mapped to its indexed key by
 * PropertyKeyMapper (without the type suffix when the component's own property name starts with an
 * underscore), checked against earlier additions and stored; Build adds the component's type name.
 */
using Dalnonix.Graph.Cms.Content.Mapping;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Content;

public sealed class GraphPropertyBuilder
{
    private readonly ContentSchema _schema;
    private readonly bool _skipTypeSuffix;
    private readonly Dictionary<string, object> _properties = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The repository is taken as ContentBuilder and GraphComponentListBuilder hand it on; a
    /// component's own properties need no further schema.
    /// </summary>
    internal GraphPropertyBuilder(ContentSchemaRepository contentSchemaRepository, ContentSchema schema, bool skipTypeSuffix)
    {
        _schema = schema;
        _skipTypeSuffix = skipTypeSuffix;
    }

    /// <summary>
    /// Adds a property to the component.
    /// </summary>
    /// <param name="propertyName">Name of the property in the component's schema.</param>
    /// <param name="value">Value of the property.</param>
    public GraphPropertyBuilder AddProperty(string propertyName, object value)
    {
        if (_schema.Properties?.TryGetValue(propertyName, out var propertySchema) != true)
        {
            throw new InvalidOperationException($"Property '{propertyName}' is not defined in the schema of component '{_schema.Name}'.");
        }

        var propertyKey = PropertyKeyMapper.MapToIndexingFormat(propertySchema!, _skipTypeSuffix);
        if (!_properties.TryAdd(propertyKey, value))
        {
            throw new InvalidOperationException($"Property '{propertyName}' has already been added to component '{_schema.Name}'.");
        }

        return this;
    }

    internal IDictionary<string, object> Build()
    {
        _properties[MetadataPropertyKeys.TypeName] = _schema.Name;
        return _properties;
    }
}
