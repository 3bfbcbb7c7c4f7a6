/*
 * Groups the computed fields of one content type. It records once, at construction, whether any of
 * them takes a service provider, which the mapper uses to decide whether to open a scope per
 * content item.
 */
namespace Dalnonix.Graph.Cms.Conventions;

/// <summary>
/// Contains all resolved computed field definitions for a single IContentData type.
/// Created during <see cref="GraphConventionStore.Initialize"/> after interface-to-type substitution.
/// </summary>
internal sealed class FieldConventions
{
	/// <summary>
	/// All computed fields to evaluate for this content type during indexing.
	/// </summary>
	public IReadOnlyList<ComputedFieldDefinition> ComputedFields { get; }

	/// <summary>
	/// True when any computed field delegate has an IServiceProvider parameter.
	/// When true, the mapper creates one IServiceScope per indexed content before
	/// calling <see cref="ConventionComputedFieldMapper.MapComputedFieldsAsync"/>.
	/// </summary>
	public bool RequiresServiceProvider { get; }

	public FieldConventions(IReadOnlyList<ComputedFieldDefinition> computedFields)
	{
		ComputedFields = computedFields;
		// An empty list gives false, so no scope is created for that type.
		RequiresServiceProvider = computedFields.Any(f => f.RequiresServiceProvider);
	}
}
