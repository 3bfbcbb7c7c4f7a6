/*
 * Public extension point that turns one CMS property value into an index model object, with a
 * per-definition CanMap test and an integer Order key.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping;

public interface IPropertyMapper
{
    int Order { get; }

    bool CanMap(PropertyDefinition propertyDefinition);

    Task<object> MapToModelAsync(PropertyData propertyData, PropertyMappingContext mappingContext, CancellationToken cancellationToken);
}
