/*
 * Maps a list-kind content property to a typed list by running each element through the value
 * mapper that would handle one item of the same property. A single item property is reused for
 * every element. Each mapped result is keyed with its index, null results are dropped, and the
 * typed list is created lazily from the first non-null result. Empty lists, non-list values and
 * lists whose items all map to null all yield an empty list, never null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class CollectionListMapper : PropertyMapper<PropertyCollection, IList>, ISystemPropertyMapper
{
    /// <summary>
    /// Creates the single item property that every list element is written into before mapping.
    /// </summary>
    private readonly IPropertyDataFactory _propertyDataFactory;

    public override int Order => 100;

    public CollectionListMapper(IPropertyDataFactory propertyDataFactory)
    {
        this._propertyDataFactory = propertyDataFactory;
    }

    /// <summary>
    /// Only list-kind definitions match, which is why the item mapper below is resolved from a
    /// clone with a different kind.
    /// </summary>
    public override bool CanMap(PropertyDefinition propertyDefinition)
    {
        return propertyDefinition.Kind == PropertyDefinitionKind.List;
    }

    public override async Task<IList> MapToModelAsync(PropertyCollection propertyData, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        if (propertyData.Value is IList { Count: > 0 } list)
        {
            Type currentListItemType = null;
            IList? resultsList = null;

            // The clone's kind is switched to Value so Resolve picks a per-item mapper; with Kind
            // still List, this mapper's CanMap would match again.
            var clonable = mappingContext.CurrentProperty.CreateWritableClone();
            clonable.Kind = PropertyDefinitionKind.Value;
            var mapper = mappingContext.PropertyValueMapper.Resolve(clonable);
            // One item property is shared across the loop, and every iteration overwrites its
            // value before mapping.
            var itemProp = _propertyDataFactory.CreateItemProperty(mappingContext.CurrentProperty);

            for (var index = 0; index < list.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                AssignItemValue(list[index], itemProp);

                // The key gains the element index, so an item at index 2 of "Blocks" is mapped
                // under "Blocks[2]".
                var mappedValue = await mapper.MapToModelAsync(itemProp, mappingContext with
                {
                    Key = $"{mappingContext.Key}[{index}]",
                }, cancellationToken);

                if (mappedValue != null)
                {
                    // Infer the list type from the first non-null value encountered so that Activator.CreateInstance
                    // succeeds even when all leading items are skipped (e.g. expired or unresolvable content refs).
                    // Types that implement IndexedComponent are promoted to that base type to satisfy List<IndexedComponent>.
                    if (currentListItemType is null)
                    {
                        currentListItemType = mappedValue.GetType();
                        var resolvedItemType = currentListItemType.IsAssignableTo(typeof(IndexedComponent))
                            ? typeof(IndexedComponent)
                            : currentListItemType;
                        resultsList = Activator.CreateInstance(typeof(List<>).MakeGenericType(resolvedItemType)) as IList;
                    }

                    resultsList!.Add(mappedValue);
                }
            }

            // The list stays null when every element mapped to null, for example when all
            // referenced items were expired, and an empty untyped list is returned instead.
            return resultsList ?? new List<object?>();
        }

        // Reached for a null value, a non-list value or a list with zero items.
        return new List<object?>();
    }

    /// <summary>
    /// Puts a single value into a <see cref="PropertyData"/>
    /// Special consideration for content areas, since the setter on BlockData changes the ParentLink property
    /// </summary>
    private static void AssignItemValue(object? listValue, PropertyData itemProperty)
    {   
        // Special consideration is taken for BlockData values.
        // The setter alters the hierarchy: ParentLink is internally synchronized
        // with ContentLink when the value is assigned through the property.
        // To preserve it, individual property values must be copied instead of replacing the entire object.        
        itemProperty.Value = listValue;
        // The property-by-property copy runs only when both the source value and the value now
        // held by the item property are content data.
        if (listValue is IContentData valueContentData && itemProperty.Value is IContentData itemData)
        {
            foreach (var prop in valueContentData.Property)
            {
                itemData.Property[prop.Name].Value = prop.Value;
            }
        }
    }
}
