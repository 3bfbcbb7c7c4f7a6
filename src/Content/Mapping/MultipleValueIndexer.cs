/*
 * Splits a comma-separated multi-value property into separate values; for example, "red,green"
 * becomes ["red", "green"]. Values that are not strings give null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content.Mapping;

class MultipleValueIndexer : PropertyIndexer<PropertyMultipleValue, IEnumerable<string>?>
{
    public override Task<IEnumerable<string>?> ToPublicAsync(PropertyMultipleValue property, PropertyMappingContext mappingContext)
    {
        // Items are not trimmed, so "a, b" gives "a" and " b".
        return Task.FromResult<IEnumerable<string>?>(property.Value is string stringValue ? stringValue.Split(',') : null);
    }
}
