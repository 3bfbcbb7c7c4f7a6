/*
 * Builds the index key for a property by appending a type marker after "$$" and an indexing marker
 * such as ___searchable or ___skip to its name. Keys come either from a CMS PropertyDefinition,
 * which passes through component, JSON, category and data-type rules, or from a PropertySchema
 * that carries a graph definition. Keys for PropertyDefinition instances are cached per instance,
 * and metadata fields get fixed suffixes chosen by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal static class PropertyKeyMapper
{
    /// <summary>
    /// The weak table is keyed by definition instance, so an entry goes away once its definition is
    /// collected. Keys mapped with skipTypeSuffix set are kept in a separate table, so each flag
    /// value gets its own cached key.
    /// </summary>
    private static readonly ConditionalWeakTable<PropertyDefinition, string> Cache = new();
    private static readonly ConditionalWeakTable<PropertyDefinition, string> NoSuffixCache = new();

    public static string MapMetaDataPropertyKey(string metadataProperty)
    {
        return metadataProperty switch
        {
            "displayName" or "content" => metadataProperty + "___searchable", // make display name & content searchable by default
            "thumbnail" or "displayOption" => metadataProperty + "___skip", // prevent thumbnails and display options from being indexed by default
            _ => metadataProperty,
        };
    }

    public static string MapToIndexingFormat(PropertyDefinition contentTypeProperty, bool skipTypeSuffix = false)
    {
        var cache = skipTypeSuffix ? NoSuffixCache : Cache;
        if (cache.TryGetValue(contentTypeProperty, out var mappedKey))
        {
            return mappedKey;
        }

        var mapped = Map(contentTypeProperty, skipTypeSuffix);

        cache.AddOrUpdate(contentTypeProperty, mapped);
        return mapped;
    }

    public static string MapToIndexingFormat(PropertySchema propertySchema, bool skipTypeSuffix = false)
    {
        // A schema that has a CMS definition reuses the cached path, and only schemas with just a
        // graph definition go through the uncached Map overload.
        if (propertySchema.PropertyDefinition is not null)
        {
            return MapToIndexingFormat(propertySchema.PropertyDefinition, skipTypeSuffix);
        }

        if (propertySchema.GraphPropertyDefinition is not null)
        {
            return Map(propertySchema, skipTypeSuffix);
        }

        throw new InvalidOperationException("PropertySchema must have either PropertyDefinition or GraphPropertyDefinition set.");
    }

    private static string Map(PropertyDefinition property, bool skipTypeSuffix)
    {
        // Rules are tried in order: component types keep their bare name, JSON types get an item
        // type hint, categories are treated as strings, and everything else is keyed by its data
        // type.
        var type = property.Type.DefinitionType;

        if (IsAssignableToAny(type, PropertyMappings.IndexedAsComponents))
        {
            return property.Name;
        }

        if (IsAssignableToAny(type, PropertyMappings.BuiltInJsonTypes))
        {
            // For example, a property named Tags that is a JSON type matching no custom mapping
            // and is marked Searchable becomes Tags$$String___searchable.
            return property.Name + GetItemType(type, skipTypeSuffix) + GetSuffix(property.IndexingType);
        }

        if (type.IsAssignableTo(typeof(PropertyCategory)))
        {
            // Categories are keyed as strings, so a queryable property named Category becomes
            // Category$$String.
            return MapToIndexingFormat(property.Name, PropertyDataType.String, property.IndexingType);
        }

        // With skipTypeSuffix set, only the indexing marker is added, so a disabled property named
        // Title becomes Title___skip.
        if (skipTypeSuffix)
        {
            return property.Name + GetSuffix(property.IndexingType);
        }

        return MapToIndexingFormat(property.Name, property.Type.DataType, property.IndexingType);
    }

    private static string Map(PropertySchema property, bool skipTypeSuffix)
    {
        if (property.GraphPropertyDefinition is not { } p)
        {
            throw new InvalidOperationException("PropertySchema must have GraphPropertyDefinition set.");
        }

        // Component and content-reference properties (lists included) keep their bare name, whatever their
        // searchability or skip flags.
        if (p.Type is GraphPropertyType.Component or GraphPropertyType.ContentReference)
        {
            return p.Name;
        }

        var name = skipTypeSuffix ? p.Name : p.Name + "$$" + property.RawType;

        // Searchable takes precedence over Indexable, so a property that is searchable but not
        // indexable still gets ___searchable. Indexable properties that are not searchable get no
        // marker.
        return property switch
        {
            { Searchable: true } => name + "___searchable",
            { Indexable: false } => name + "___skip",
            _ => name,
        };
    }

    private static string GetItemType(Type definitionType, bool withoutTypeHint)
    {
        if (withoutTypeHint)
        {
            return string.Empty;
        }

        // The first custom mapping that matches, in enumeration order, wins, and when none matches
        // the hint falls back to String.
        foreach (var (type, typeHint) in PropertyMappings.CustomMappingsToItemType)
        {
            if (definitionType.IsAssignableTo(type))
            {
                return "$$" + typeHint;
            }
        }

        return "$$String";
    }

    /// <summary>
    /// Json data is always marked ___skip whatever indexingType says, and unlisted data types keep
    /// the bare key with no indexing marker.
    /// </summary>
    private static string MapToIndexingFormat(string key, PropertyDataType dataType, IndexingType indexingType)
        => dataType switch
        {
            PropertyDataType.PageType or PropertyDataType.String or PropertyDataType.LongString => key + "$$String" + GetSuffix(indexingType),
            PropertyDataType.Number => key + "$$Int" + GetSuffix(indexingType),
            PropertyDataType.FloatNumber => key + "$$Float" + GetSuffix(indexingType),
            PropertyDataType.Boolean => key + "$$Boolean" + GetSuffix(indexingType),
            PropertyDataType.Date => key + "$$DateTime" + GetSuffix(indexingType),
            PropertyDataType.Json => key + "$$JSON___skip",
            _ => key,
        };

    /// <summary>
    /// Any other indexing type, such as Queryable, adds nothing.
    /// </summary>
    private static string GetSuffix(IndexingType indexingType)
        => indexingType switch
        {
            IndexingType.Disabled => "___skip",
            IndexingType.Searchable => "___searchable",
            _ => string.Empty,
        };

    private static bool IsAssignableToAny(Type definitionType, HashSet<Type> types)
    {
        foreach (var type in types)
        {
            if (definitionType.IsAssignableTo(type))
            {
                return true;
            }
        }

        return false;
    }
}
