/*
 * Sets the contract every property converter follows, plus a typed base class. The resolver asks a
 * converter whether it supports a definition and then calls the untyped ToPublicAsync. That method
 * forwards to the typed overload that subclasses override. By default the typed overload returns
 * the stored value, cast to the public type.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content.Mapping;

interface IPropertyIndexer
{
    bool IsDefinitionSupported(PropertyDefinition propertyDefinition);

    Task<object?> ToPublicAsync(PropertyData property, PropertyMappingContext mappingContext);

    /// <summary>
    /// Sort order, value with higher number has higher priority 
    /// </summary>
    int Order => 0;
}

abstract class PropertyIndexer<TPropertyType, TPublicType> : IPropertyIndexer
    where TPropertyType : PropertyData
{
    public virtual int Order => 0;

    public virtual bool IsDefinitionSupported(PropertyDefinition propertyDefinition)
    {
        // This also matches subclasses of TPropertyType, so a converter can claim derived property
        // types unless a higher-order converter claims them first.
        return propertyDefinition.Type.DefinitionType.IsAssignableTo(typeof(TPropertyType));
    }

    public async Task<object?> ToPublicAsync(PropertyData property, PropertyMappingContext mappingContext)
    {
        // The property must really be a TPropertyType, meaning one whose definition this converter
        // accepted; any other type makes the cast throw.
        return await ToPublicAsync((TPropertyType)property, mappingContext);
    }

    public virtual Task<TPublicType?> ToPublicAsync(TPropertyType property, PropertyMappingContext mappingContext)
    {
        // The stored value is returned unconverted, and a null value gives null.
        return Task.FromResult((TPublicType?)property.Value);
    }
}
