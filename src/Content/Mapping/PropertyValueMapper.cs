/*
 * Maps a single property to its output model by resolving the converter from the property's
 * definition, then calling it with a new context that names the property and carries this mapper.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal sealed class PropertyValueMapper
{
	private readonly PropertyMapperResolver _propertyMapperResolver;

	public PropertyValueMapper(PropertyMapperResolver propertyMapperResolver)
	{
		_propertyMapperResolver = propertyMapperResolver;
	}

	public Task<object?> MapAsync(
		IContent currentContent,
		PropertyData property,
		PropertyDefinition contentTypeProperty,
		string? language,
		CancellationToken cancellationToken)
	{
		var mapper = Resolve(contentTypeProperty);

		// Each call starts with an empty stack, so no references visited by earlier calls carry
		// over into this mapping.
		var context = new PropertyMappingContext(property.Name,
			language,
			contentTypeProperty,
			currentContent,
			new Stack<ContentReference>(),
			this);

		return mapper.MapToModelAsync(
			property,
			context,
			cancellationToken: cancellationToken);
	}

	public IPropertyMapper Resolve(PropertyDefinition propertyDefinition) => _propertyMapperResolver.Resolve(propertyDefinition);
}
