/*
 * Turns a JSON property into the string that is stored in the index.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess.Internal;

namespace Dalnonix.Graph.Cms.Content.Mapping;

class JsonIndexer : PropertyMapper<PropertyJson, string?>, ISystemPropertyMapper
{
    private readonly PropertyValueConverterFactory _propertyValueConverterFactory;

    public JsonIndexer(PropertyValueConverterFactory propertyValueConverterFactory)
    {
        _propertyValueConverterFactory = propertyValueConverterFactory;
    }

    public override Task<string?> MapToModelAsync(PropertyJson property, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        // A value that is already a string is returned as-is and skips the value converter.
        if (property.PropertyValueType == typeof(string))
        {
            return Task.FromResult(property.Value as string);
        }

        // Any other value is handled by the platform's value converter for this property class.
        // The index gets the converter's long-string output.
        return Task.FromResult(_propertyValueConverterFactory.Get(property.GetType()).GetValue(property, new PropertyValueConverterContext()).LongString);
    }
}
