/*
 * Carries one property's key, language, definition, owning item and visited-reference stack to a
 * converter as an immutable value, along with internal settings that include the mapper that built
 * it.
 */
using System.Collections.Generic;

using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content.Mapping;

public readonly record struct PropertyMappingContext(
	string Key,
	string? Language,
	PropertyDefinition? CurrentProperty,
	IContent CurrentContent,
	Stack<ContentReference> CurrentStack)
{

	internal PropertyMappingContext(
		string key,
		string? language,
		PropertyDefinition? currentProperty,
		IContent currentContent,
		Stack<ContentReference> currentStack,
		PropertyValueMapper propertyValueMapper) :
			this(key, language, currentProperty, currentContent, currentStack) => PropertyValueMapper = propertyValueMapper;

	internal PropertyValueMapper PropertyValueMapper { get; init; }

	/// <summary>
	/// Initializers run only through constructors, so default(PropertyMappingContext) has zero here
	/// and false for IncludeInstanceMetadata.
	/// </summary>
	internal int NumberOfExpandedPages { get; init; } = 0;
	internal bool IncludeInstanceMetadata { get; init; } = true;
}
