namespace Dalnonix.Graph.Cms.Conventions;

/// <summary>
/// Mapping metadata for a convention-only component type.
/// Cached in <see cref="GraphConventionStore"/>.
/// </summary>
internal sealed record ConventionComponentMapping(
	IReadOnlyList<ConventionComponentPropertyAccessor> Accessors);
