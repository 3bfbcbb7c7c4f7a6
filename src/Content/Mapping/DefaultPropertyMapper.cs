/*
 * Gives the fallback mapping for any property: known scalar property types become their plain
 * value, and everything else returns the raw Value.
 */
using System.Threading;
using System.Threading.Tasks;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class DefaultPropertyMapper : IPropertyMapper
{
    /// <summary>
    /// Holds one shared instance, since the class has no state.
    /// </summary>
    public static IPropertyMapper Instance { get; } = new DefaultPropertyMapper();

    /// <summary>
    /// Never assigned, so it is always 0.
    /// </summary>
    public int Order { get; }

    public bool CanMap(EPiServer.DataAbstraction.PropertyDefinition propertyDefinition)
    {
        // Accepts every definition, so it can map any property that no other mapper handles.
        return true;
    }

    public Task<object?> MapToModelAsync(EPiServer.Core.PropertyData property, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        // The specific property types are matched first; the discard arm catches everything else.
        // Dates go through ToTimeStamp instead of returning the raw Date.
        return property switch
        {
            EPiServer.Core.PropertyString propertyString => Task.FromResult<object?>(propertyString.String),
            EPiServer.Core.PropertyLongString propertyLongString => Task.FromResult<object?>(propertyLongString.LongString),
            EPiServer.Core.PropertyNumber propertyNumber => Task.FromResult<object?>(propertyNumber.Number),
            EPiServer.Core.PropertyFloatNumber propertyFloatNumber => Task.FromResult<object?>(propertyFloatNumber.FloatNumber),
            EPiServer.Core.PropertyDate propertyDate => Task.FromResult<object?>(propertyDate.Date.ToTimeStamp()),
#pragma warning disable MA0019
            _ => Task.FromResult<object?>(property.Value),
#pragma warning restore MA0019

        };
    }
}
