/*
 * Typed base class for property mappers. The resolver asks a mapper whether it can map a
 * definition and then calls the untyped MapToModelAsync. That method forwards to the typed
 * overload that subclasses override. By default the typed overload returns the stored value, cast
 * to the public type.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content.Mapping;

abstract class PropertyMapper<TPropertyType, TPublicType> : IPropertyMapper
    where TPropertyType : PropertyData
{
    public virtual int Order => 0;

    public virtual bool CanMap(PropertyDefinition propertyDefinition)
    {
        // This also matches subclasses of TPropertyType, so a mapper can claim derived property
        // types unless a higher-order mapper claims them first.
        return propertyDefinition.Type.DefinitionType.IsAssignableTo(typeof(TPropertyType));
    }

    public async Task<object> MapToModelAsync(PropertyData property, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        // The property must really be a TPropertyType, meaning one whose definition this mapper
        // accepted; any other type makes the cast throw.
        return await MapToModelAsync((TPropertyType)property, mappingContext, cancellationToken);
    }

    public virtual Task<TPublicType?> MapToModelAsync(TPropertyType property, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        // The stored value is returned unconverted, and a null value gives null.
        return Task.FromResult((TPublicType?)property.Value);
    }
}
