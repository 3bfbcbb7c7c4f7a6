/*
 * Maps list-kind property values one item at a time. It resolves a single-value converter by
 * cloning the list's definition with Kind set to Value, and it loads each element into one
 * reusable item property. It then collects the non-null results into a generic list whose element
 * type comes from the first result.
 */
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;

using Dalnonix.Graph.Cms.Content.Models;

using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping;

/// <summary>
/// A mapper for collection lists (e.g. other than `ContentReferenceList` and `XhtmlStringList`)
/// </summary>
internal class CollectionListIndexer : PropertyIndexer<PropertyCollection, IList>
{
    private readonly IPropertyDataFactory _propertyDataFactory;

    public CollectionListIndexer(IPropertyDataFactory propertyDataFactory)
    {
        _propertyDataFactory = propertyDataFactory;
    }

    public override int Order => 100;

    /// <summary>
    /// Only list-kind definitions are handled here, which is why the clone below switches Kind to
    /// Value.
    /// </summary>
    public override bool IsDefinitionSupported(PropertyDefinition propertyDefinition)
        => propertyDefinition.Kind == PropertyDefinitionKind.List;

    public override async Task<IList> ToPublicAsync(PropertyCollection property, PropertyMappingContext mappingContext)
    {
        var value = property.Value;

        if (value is IList list && list.Count > 0)
        {
            Type publicType = null;
            IList genericList = null;

            // The writable clone keeps the shared definition as Kind List. With Kind Value, this
            // indexer no longer supports the definition, so resolution picks the per-item
            // converter instead of recursing here.
            var clonedDefinition = mappingContext.CurrentProperty.CreateWritableClone();
            clonedDefinition.Kind = PropertyDefinitionKind.Value;

            var valueConverter = mappingContext.PropertyValueMapper.Resolve(clonedDefinition);
            // One item property is reused for every element, so each converter call must finish
            // with the value before the next assignment overwrites it.
            var itemProperty = _propertyDataFactory.CreateItemProperty(mappingContext.CurrentProperty);

            for (var i = 0; i < list.Count; i++)
            {
                itemProperty.Value = list[i];
                // Each element gets an indexed key, so key "links" yields "links[0]", "links[1]"
                // and so on.
                var publicItem = await valueConverter.ToPublicAsync(property: itemProperty, mappingContext with { Key = $"{mappingContext.Key}[{i}]" });

                if (publicItem is not null)
                {
                    if (publicType is null)
                    {
                        publicType = publicItem.GetType();

                        // Types derived from IndexedComponent -> List<IndexedComponent>
                        Type genericType = publicType.IsAssignableTo(typeof(IndexedComponent)) ? typeof(IndexedComponent) : publicType;

                        // Component results of any derived type share one List<IndexedComponent>;
                        // any other result uses its exact runtime type, so a string result gives a
                        // List<string>.
                        genericList = Activator.CreateInstance(typeof(List<>).MakeGenericType(genericType)) as IList;
                    }

                    genericList.Add(publicItem);
                }
            }

            // When every element mapped to null, no typed list was created and an empty
            // List<object> is returned, the same result as an empty or non-list value.
            return genericList ?? new List<object>();
        }
        else
        {
            return new List<object>();
        }
    }
}
