/*
 * Turns one field into a schema entry. The field may be a CMS property definition or a
 * GraphPropertyDefinition, and the entry holds a raw type, list and required flags, and searchable
 * and indexable flags. Each constructor sets all of these once. Type is recomputed on every read
 * from RawType, IsList and Required, so changing those setters changes the emitted type. Both
 * source objects are kept but left out of JSON output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Serialization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.ContentTypes.Models
{
    [DebuggerDisplay("Type = {Type}")]
    internal sealed class PropertySchema
    {
        public PropertySchema(PropertyDefinition contentTypeProperty)
        {
            AssignSearchableAndIndexable(contentTypeProperty);

            // A field is a list either because of its definition kind or because its class matches
            // a known list class, so a PropertyContentArea counts as a list even when its kind is
            // not List.
            IsList = contentTypeProperty.Kind == PropertyDefinitionKind.List ||
                     PropertyMappings.PublicListTypes.Any(t => t.IsAssignableFrom(contentTypeProperty.Type.DefinitionType));

            Required = contentTypeProperty.Required;
            RawType = ResolveRawType(contentTypeProperty);
            PropertyDefinition = contentTypeProperty;
        }

        public PropertySchema(GraphPropertyDefinition definition)
        {
            GraphPropertyDefinition = definition;
            Searchable = definition.IndexingMode == GraphIndexingMode.Searchable;
            // Searchable mode gives searchable and indexable, Queryable gives indexable only, and
            // Default gives neither.
            Indexable = Searchable || definition.IndexingMode == GraphIndexingMode.Queryable;

            IsList = definition.IsList;
            Required = definition.Required;
            RawType = ResolveRawTypeFromGraphDefinition(definition);

            // Rich text is always indexable but not searchable, even in Searchable mode. That mode
            // only changes RawType to SearchableRichText, which was already resolved above.
            if (definition.Type == GraphPropertyType.RichText)
            {
                Searchable = false;
                Indexable = true;
            }
        }

        [JsonIgnore]
        public PropertyDefinition? PropertyDefinition { get; }

        [JsonIgnore]
        public GraphPropertyDefinition? GraphPropertyDefinition { get; }

        public bool Searchable { get; set; }

        public bool Indexable { get; set; }

        public string Type => CreateGraphQlType();

        private string CreateGraphQlType()
        {
            // With P standing for GraphConstants.NonNullPostfix and RawType String, the results
            // are: required list [StringP]P, required scalar StringP, optional list [StringP],
            // optional scalar String.
            return Required
                ? IsList
                    ? $"[{RawType}{GraphConstants.NonNullPostfix}]{GraphConstants.NonNullPostfix}"
                    : RawType + GraphConstants.NonNullPostfix
                 : IsList
                    ? $"[{RawType}{GraphConstants.NonNullPostfix}]"
                    : RawType;
        }

        public string RawType { get; set; } = string.Empty;

        public bool IsList { get; set; }

        public bool Required { get; set; }

        private static string ResolveRawType(PropertyDefinition property)
        {
            // The checks run in this order and the first match wins, so a rich text class never
            // reaches the custom mappings or the data type switch.
            if (property.Type.DefinitionType.IsAssignableTo(typeof(PropertyXhtmlString)))
                return property.IndexingType == IndexingType.Searchable ? "SearchableRichText" : "RichText";

            // GraphType may already carry list brackets from CreateGraphReferenceSchema, and it is
            // used as is.
            if (property is GraphReferenceProperty graphReference)
            {
                return graphReference.GraphType;
            }

            // A block field takes its type from the referenced block type's name, which must not
            // be null. Built-in component names are Pascal-cased, and names that are not built-in
            // content types get a "Property" suffix.
            if (property.Type.DataType == PropertyDataType.Block)
                return ResolveComponentType(ToGraphQLType(property.ItemTypeReference!.Name));

            var mapping = PropertyMappings.CustomMappingsToItemType.FirstOrDefault(mapping => mapping.DefinitionType.IsAssignableFrom(property.Type.DefinitionType)).GraphType;

            // When no mapping matches, FirstOrDefault returns a default tuple whose GraphType is
            // null, so the data type switch decides; unlisted data types fall back to String.
            return mapping ?? ResolveGraphQLType(property.Type.DataType);
        }

        private static string ResolveGraphQLType(PropertyDataType? dataType) => dataType switch
        {
            PropertyDataType.Number => "Int",
            PropertyDataType.Date => "DateTime",
            PropertyDataType.Boolean => "Boolean",
            PropertyDataType.FloatNumber => "Float",
            PropertyDataType.PageReference => "ContentReference",
            PropertyDataType.ContentReference => "ContentReference",
            PropertyDataType.Json => "JSON",
            _ => "String"
        };

        private void AssignSearchableAndIndexable(PropertyDefinition contentTypeProperty)
        {
            var dataType = contentTypeProperty.Type.DataType;

            // Reference, link, content area, block, URL and rich text classes are indexable but
            // never searchable, whatever their IndexingType says.
            if (PropertyMappings.IndexedAsComponents.Any(t => t.IsAssignableFrom(contentTypeProperty.Type.DefinitionType)))
            {
                Searchable = false;
                Indexable = true;

                return;
            }

            if (
                dataType == PropertyDataType.Json &&
                !PropertyMappings.BuiltInJsonTypes.Any(t => t.IsAssignableFrom(contentTypeProperty.Type.DefinitionType)))
            {
                Searchable = false;
                Indexable = false;

                return;
            }

            // For all other fields, Searchable gives searchable and indexable, Queryable gives
            // indexable only, and anything else gives neither.
            Searchable = contentTypeProperty.IndexingType == IndexingType.Searchable;
            Indexable = Searchable || contentTypeProperty.IndexingType == IndexingType.Queryable;
        }

        private static string ResolveComponentType(string contentType)
        {
            return PropertyTypes.BuiltInContentTypeProperties.Contains(contentType)
                ? contentType
                : contentType + "Property";
        }

        private static string ToGraphQLType(string key)
        {
            return PropertyTypes.BuiltInContentComponentProperties.Contains(key)
                ? key.ToPascalCase()
                : key;
        }

        /// <summary>
        /// A Component definition with no type name yields an empty raw type. Otherwise the name
        /// passes through ToGraphQLType but not ResolveComponentType, so no Property suffix is
        /// added.
        /// </summary>
        private static string ResolveRawTypeFromGraphDefinition(GraphPropertyDefinition definition)
        {
            return definition.Type switch
            {
                GraphPropertyType.String => "String",
                GraphPropertyType.Integer => "Int",
                GraphPropertyType.Float => "Float",
                GraphPropertyType.Boolean => "Boolean",
                GraphPropertyType.DateTime => "DateTime",
                GraphPropertyType.Json => "JSON",
                GraphPropertyType.RichText => definition.IndexingMode == GraphIndexingMode.Searchable ? "SearchableRichText" : "RichText",
                GraphPropertyType.ContentReference => "ContentReference",
                GraphPropertyType.Component => definition.ComponentTypeName != null ? ToGraphQLType(definition.ComponentTypeName) : string.Empty,
                _ => "String"
            };
        }
    }
}
