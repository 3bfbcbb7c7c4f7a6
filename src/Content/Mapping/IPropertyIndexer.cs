/*
 * Contract for property mappers: each one states whether it handles a property definition and
 * exposes an Order, then asynchronously maps a property to its public object using the mapping
 * context.
 */
namespace Dalnonix.Graph.Cms.Content.Mapping
{
    using EPiServer.Core;
    using EPiServer.DataAbstraction;
    using System.Threading.Tasks;

    /// <summary>
    /// A property mapper is responsible for mapping a property view model into the proper mapped type.
    /// It has a list of supported <see cref="EPiServer.DataAbstraction.PropertyDataType" />
    /// </summary>
    internal interface IPropertyIndexer
    {
        int Order { get; }

        bool IsDefinitionSupported(PropertyDefinition propertyDefinition);

        Task<object> ToPublicAsync(PropertyData property, PropertyMappingContext mappingContext);
    }
}
