/*
 * Converts the platform's typed list properties into lists of public items. The generic base walks
 * the stored list and skips null entries. It converts each entry through an overridable async
 * hook, which by default calls the synchronous ToPublic. Scalar lists pass their items through,
 * dates are turned into timestamps, and content references go to the content-reference converter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Mapping;

abstract class KnownJsonListIndexer<TListPropertyType, TPublicItemType, TInternalItemType> : PropertyMapper<TListPropertyType, IList<TPublicItemType>>, ISystemPropertyMapper
    where TListPropertyType : PropertyList
{
    protected abstract TPublicItemType ToPublic(TInternalItemType item);

    /// <summary>
    /// Order 100 makes the resolver try these before any converter at the default 0 that also
    /// matches the definition.
    /// </summary>
    public override int Order => 100;

    public override async Task<IList<TPublicItemType>?> MapToModelAsync(TListPropertyType property, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        // A missing or empty list gives null rather than an empty list, so both cases index the
        // same way.
        if (property.Value is System.Collections.IList collection && collection.Count > 0)
        {
            List<TPublicItemType> indexedItems = new();

            for (var i = 0; i < collection.Count; i++)
            {
                var item = (TInternalItemType?)collection[i];

                // Null entries are dropped, so the result can be shorter than the stored list; for
                // example, [a, null, b] becomes [a, b].
                if (item is not null)
                {
                    indexedItems.Add(await ToPublicAsync(item, mappingContext, cancellationToken));
                }
            }

            return indexedItems;
        }

        return null;
    }

    protected virtual Task<TPublicItemType?> ToPublicAsync(TInternalItemType item, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        return Task.FromResult(ToPublic(item));
    }
}

class JsonStringListIndexer : KnownJsonListIndexer<EPiServer.SpecializedProperties.PropertyStringList, string?, string>
{
    protected override string ToPublic(string item) => item;
}


class JsonIntegerListIndexer : KnownJsonListIndexer<EPiServer.SpecializedProperties.PropertyIntegerList, int, int>
{
    protected override int ToPublic(int item) => item;
}

class JsonDoubleListIndexer : KnownJsonListIndexer<EPiServer.SpecializedProperties.PropertyDoubleList, double, double>
{
    protected override double ToPublic(double item) => item;
}

class JsonDateListIndexer : KnownJsonListIndexer<EPiServer.SpecializedProperties.PropertyDateList, DateTimeOffset, DateTime>
{
    /// <summary>
    /// Each DateTime is turned into a DateTimeOffset through the ToTimeStamp extension.
    /// </summary>
    protected override DateTimeOffset ToPublic(DateTime item) => item.ToTimeStamp();
}

class JsonContentReferenceListIndexer : KnownJsonListIndexer<EPiServer.SpecializedProperties.PropertyContentReferenceList, IndexedContentReference, ContentReference>
{
    private readonly ContentReferenceIndexer _contentReferenceIndexer;
    public JsonContentReferenceListIndexer(ContentReferenceIndexer contentReferenceIndexer)
    {
        _contentReferenceIndexer = contentReferenceIndexer;
    }
    /// <summary>
    /// A reference the content-reference converter maps to null is stored as
    /// IndexedContentReference.Empty instead of being dropped, so output positions match the
    /// non-null stored items.
    /// </summary>
    protected override async Task<IndexedContentReference> ToPublicAsync(ContentReference item, PropertyMappingContext mappingContext, CancellationToken cancellationToken) =>
        await _contentReferenceIndexer.MapToModelAsync(item, mappingContext, cancellationToken) ?? IndexedContentReference.Empty;

    /// <summary>
    /// This is never reached, because the async override above replaces the base hook that would
    /// call it.
    /// </summary>
    protected override IndexedContentReference ToPublic(ContentReference item)
    {
        throw new NotSupportedException();
    }
}
