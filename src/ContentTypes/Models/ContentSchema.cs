/*
 * Schema object for one graph type, serialized to JSON and built either from a CMS ContentType or
 * from a built-in GraphContentTypeDefinition. The first constructor can keep only properties
 * accepted by an optional validator. The second copies the abstract flag and base types. Name and
 * IsComponent are excluded from the JSON output. ContentSchemaNameComparer treats schemas as equal
 * when their names match ignoring case.
 */
using System.Data;
using System.Diagnostics;
using System.Text.Json.Serialization;

using EPiServer.DataAbstraction;

using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

[DebuggerDisplay("Name = {Name}")]
internal sealed class ContentSchema
{
    public ContentSchema(ContentType contentType, SchemaType schemaType, string? typeKey = null, Func<PropertyDefinition, bool>? validator = null)
    {
        // A supplied typeKey replaces the content type's own name as the schema name.
        Name = ToGraphQLType(typeKey ?? contentType.Name);
        Description = contentType.Description ?? string.Empty;
        IsComponent = schemaType == SchemaType.Property;
        foreach (var propertyDefinition in contentType.PropertyDefinitions)
        {
            if (validator is null || validator(propertyDefinition))
            {
                // Properties ignores case, so Add throws on two definitions whose names differ
                // only by case; the other constructor does the same.
                Properties.Add(propertyDefinition.Name, new PropertySchema(propertyDefinition));
            }
        }
    }

    public ContentSchema(GraphContentTypeDefinition definition)
    {
        Name = definition.Name;
        Abstract = definition.IsAbstract;
        Description = definition.Description ?? string.Empty;
        // Base type names are serialized under "contentType".
        ContentType = definition.BaseTypes;
        IsComponent = definition.Type == GraphContentTypeDefinitionType.Property;
        foreach (var propertyDefinition in definition.Properties)
        {
            Properties.Add(propertyDefinition.Name, new PropertySchema(propertyDefinition));
        }
    }

    [JsonIgnore]
    public bool IsComponent { get; set; }
    [JsonIgnore]
    public string Name { get; set; }

    [JsonPropertyName("contentType")]
    public IEnumerable<string>? ContentType { get; set; } = Enumerable.Empty<string>();

    // Only "object" is valid
    [JsonIgnore]
    public static string Type => "object";
    public Dictionary<string, PropertySchema> Properties { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Abstract { get; set; }
    [JsonPropertyName("helpText")]
    public string Description { get; set; }

    /// <summary>
    /// Only keys in BuiltInContentComponentProperties are converted to PascalCase; all other names
    /// pass unchanged.
    /// </summary>
    private static string ToGraphQLType(string key)
        => PropertyTypes.BuiltInContentComponentProperties.Contains(key)
            ? key.ToPascalCase()
            : key;
}

internal sealed class ContentSchemaNameComparer : IEqualityComparer<ContentSchema>
{
    public bool Equals(ContentSchema? x, ContentSchema? y)
        => string.Equals(x?.Name, y?.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hashes with the same case-insensitive comparer that Equals uses, so names equal by Equals
    /// hash alike.
    /// </summary>
    public int GetHashCode(ContentSchema obj)
        => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name);
}
