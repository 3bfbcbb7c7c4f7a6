using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Conventions;

/// <summary>
/// Single property accessor for a convention component.
/// </summary>
internal sealed record ConventionComponentPropertyAccessor(
	GraphPropertyDefinition Property,
	string IndexingKey,
	IndexingType IndexingType,
	Func<object, object?> GetValue);
