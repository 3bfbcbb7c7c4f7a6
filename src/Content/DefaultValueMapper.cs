/*
 * Fills in placeholder values for properties that an indexed content item must carry but that its
 * property dictionary lacks. EnsureRequiredProperties picks the properties to fill from the
 * content type and recurses into block types to build nested components. GetDefaultValue picks a
 * placeholder by property kind and definition type first, then by plain data type. Entries already
 * present are never changed.
 */
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Content.Mapping;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Models.RichText;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Extensions;
using SpecializedProperties = EPiServer.SpecializedProperties;

namespace Dalnonix.Graph.Cms.Content;

internal class DefaultValueMapper
{
    private IContentTypeRepository _contentTypeRepository;
    private ContentTypeBaseSchemaResolver _contentTypeBaseSchemaResolver;
    private IOptionsMonitor<GraphCmsOptions> _graphOptionsMonitor;

    public DefaultValueMapper(IContentTypeRepository contentTypeRepository, ContentTypeBaseSchemaResolver contentTypeBaseSchemaResolver, IOptionsMonitor<GraphCmsOptions> graphOptionsMonitor)
    {
        _contentTypeRepository = contentTypeRepository;
        _contentTypeBaseSchemaResolver = contentTypeBaseSchemaResolver;
        _graphOptionsMonitor = graphOptionsMonitor;
    }

    /// <summary>
    /// Does nothing unless EnableNullability is on. Considers indexed properties, not excluded for
    /// the content's base type, that are required or block-typed, and adds only keys that are
    /// absent.
    /// </summary>
    public void EnsureRequiredProperties(ContentType contentType, IDictionary<string, object> contentProperties)
    {
        if (_graphOptionsMonitor.CurrentValue.EnableNullability)
        {
            var excludedProperties = _contentTypeBaseSchemaResolver.ResolveExcludedProperties(contentType.Base);
            var requiredPropertiesToBeIndexed = contentType.PropertyDefinitions
                .Where(p => p.ShouldBeIndexed()
                    && (p.Required || p.Type.DataType == EPiServer.Core.PropertyDataType.Block)
                    && !excludedProperties.Contains(p.Name));

            foreach (var propertyDefinition in requiredPropertiesToBeIndexed)
            {
                var propertyKey = PropertyKeyMapper.MapToIndexingFormat(propertyDefinition, false);

                if (!contentProperties.TryGetValue(propertyKey, out var _))
                {
                    // A missing block property gets a component built from its block type and
                    // filled recursively with that type's required values. The component is added
                    // only if it ends up with at least one property.
                    if (propertyDefinition.Type.DataType == EPiServer.Core.PropertyDataType.Block)
                    {
                        var blockTypeDefinition = _contentTypeRepository.Load(propertyDefinition.ItemTypeReference.GUID);
                        if (blockTypeDefinition is not null)
                        {
                            IndexedComponent component = new()
                            {
                                TypeName = PropertyTypes.GetComponentPropertyType(blockTypeDefinition.Name)
                            };

                            EnsureRequiredProperties(blockTypeDefinition, component.Properties);

                            if (component.Properties.Count != 0)
                            {
                                contentProperties.Add(propertyKey, component);
                                continue;
                            }
                        }
                    }

                    // Reached by required properties with no component added, including a required
                    // block whose type has nothing to fill or cannot be loaded. A non-required
                    // block in that case stays absent.
                    if (propertyDefinition.Required)
                    {
                        contentProperties.Add(propertyKey, GetDefaultValue(propertyDefinition));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks run in order, so a list property gets an empty string array even when its type would
    /// match a later branch.
    /// </summary>
    public object GetDefaultValue(PropertyDefinition propertyDefinition)
    {
        if (propertyDefinition.Kind == PropertyDefinitionKind.List || PropertyMappings.PublicListTypes.Any(t => t.IsAssignableFrom(propertyDefinition.Type.DefinitionType)))
        {
            return Array.Empty<string>();
        }

        var definitionType = propertyDefinition.Type.DefinitionType;
        if (definitionType.IsAssignableTo(typeof(SpecializedProperties.PropertyXhtmlString)))
        {
            // Picks SearchableRichTextModel only when IndexingType is Searchable, and
            // RichTextModel otherwise.
            return propertyDefinition.IndexingType == IndexingType.Searchable ? new SearchableRichTextModel() : new RichTextModel();
        }

        if (definitionType.IsAssignableTo(typeof(SpecializedProperties.PropertyUrl)))
        {
            return IndexedContentUrl.Empty;
        }

        if (definitionType.IsAssignableTo(typeof(SpecializedProperties.PropertyContentAreaItem)))
        {
            return IndexedContent.Empty;
        }

        if (definitionType.IsAssignableTo(typeof(SpecializedProperties.PropertyLinkItem)))
        {
            // Default implementation of PropertyLink has url set
            return new IndexedComponent
            {
                TypeName = "Link",
                Properties = new IndexedContentProperties { { "url", IndexedContentUrl.Empty } }
            };
        }

        if (definitionType.IsAssignableTo(typeof(SpecializedProperties.PropertyBlock)))
        {
            // The component name is the block type name in Pascal case, or empty when the
            // reference carries no name.
            return new IndexedComponent { TypeName = propertyDefinition.ItemTypeReference.Name?.ToPascalCase() ?? "" };
        }

        // Any other definition type falls back to a value by data type.
        return GetDefaultValue(propertyDefinition.Type.DataType);
    }

    /// <summary>
    /// Maps a data type to a typed zero value; an unlisted data type gets a bare object.
    /// </summary>
    public object GetDefaultValue(EPiServer.Core.PropertyDataType dataType)
    {
        return dataType switch
        {
            EPiServer.Core.PropertyDataType.String or EPiServer.Core.PropertyDataType.LongString => string.Empty,
            EPiServer.Core.PropertyDataType.Number => 0,
            EPiServer.Core.PropertyDataType.Boolean => false,
            EPiServer.Core.PropertyDataType.Date => default(DateTimeOffset),
            EPiServer.Core.PropertyDataType.FloatNumber => 0f,

            EPiServer.Core.PropertyDataType.PageReference or EPiServer.Core.PropertyDataType.ContentReference => IndexedContentReference.Empty,
            EPiServer.Core.PropertyDataType.Json => string.Empty,
            _ => new object()
        };
    }
}
