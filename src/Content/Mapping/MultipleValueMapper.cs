/*
 * Maps a multi-value text property to its comma-separated parts, and returns null when the value
 * is not a string.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class MultipleValueMapper : PropertyMapper<PropertyMultipleValue, IEnumerable<string>>, ISystemPropertyMapper
{
    public override Task<IEnumerable<string>> MapToModelAsync(
        PropertyMultipleValue propertyData,
        PropertyMappingContext mappingContext,
        CancellationToken cancellationToken
    )
    {
        if (propertyData.Value is string propertyMultipleValue)
        {
            // Split keeps empty entries and surrounding spaces, so "a,,b" yields three items with
            // an empty one in the middle.
            return Task.FromResult<IEnumerable<string>>(propertyMultipleValue.Split(','));
        }

        return Task.FromResult<IEnumerable<string>>(null!);
    }
}
