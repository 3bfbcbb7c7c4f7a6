/*
 * Holds one computed field's settings and its prebuilt evaluator, and calls that evaluator against
 * a content object. The required init properties are fixed at construction. The list metadata and
 * graph property are filled in afterwards through the two setters, so both setters must have run
 * before the mapper reads the definition. Invoke and InvokeAsync choose the delegate shape from
 * RequiresServiceProvider alone; they do not check IsAsync, so the caller must pick the sync or
 * async method to match it. A delegate whose runtime type does not match the expected shape is
 * reported as a GraphConventionException that names the field.
 */
using System.Diagnostics;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Conventions;

/// <summary>
/// Immutable descriptor for a computed field, built once at startup from
/// parsing a field name string.
/// 
/// Created in <see cref="GraphConventionStore.Initialize"/> and stored
/// in <see cref="FieldConventions.ComputedFields"/>.
/// Consumed by <see cref="ConventionComputedFieldMapper"/> during
/// content indexing.
/// 
/// The Evaluator delegate (typed as <see cref="Delegate"/>) is built once at startup:
/// - For sync non-service: concrete type <c>Func&lt;object, object?&gt;</c>
/// - For sync with service: concrete type <c>Func&lt;IServiceProvider, object, object?&gt;</c>
/// - For async non-service: concrete type <c>Func&lt;object, CancellationToken, Task&lt;object&gt;&gt;</c>
/// - For async with service: concrete type <c>Func&lt;IServiceProvider, object, CancellationToken, Task&lt;object&gt;&gt;</c>
/// </summary>
[DebuggerDisplay("{FieldName}_{IndexingType}_{ReturnType.Name}")]
internal sealed class ComputedFieldDefinition
{
	/// <summary>
	/// The Dalnonix indexing field name (e.g., "NumberOfPlays_Integer").
	/// </summary>
	public required string FieldName { get; init; }

	/// <summary>
	/// The non-nullable CLR return type of the computed method (e.g., typeof(int), typeof(MyEnum?)).
	/// The IsNullable flag indicates whether the original method was declared with a nullable return type.
	/// </summary>
	public required Type ReturnType { get; init; }

	/// <summary>
	/// True when the method returns Task&lt;T&gt; or ValueTask&lt;T&gt;.
	/// Determines whether the evaluator delegate is async (Func&lt;..., Task&lt;object&gt;&gt;)
	/// or synchronous (Func&lt;..., object&gt;) at registration time.
	/// </summary>
	public required bool IsAsync { get; init; }

	/// <summary>
	/// True when the method has an IServiceProvider parameter.
	/// Determines whether the evaluator delegate includes IServiceProvider as the first parameter.
	/// </summary>
	public required bool RequiresServiceProvider { get; init; }

	/// <summary>
	/// True when the original method declared the return type as nullable.
	/// Used when constructing PropertySchema for graph properties.
	/// </summary>
	public required bool IsNullable { get; init; }

	/// <summary>
	/// The Dalnonix IndexingType, derived from the field name suffix.
	/// Computed from FieldName via <see cref="GraphExtendedType.Parse"/>.
	/// Used when constructing PropertyDefinition for indexing metadata.
	/// </summary>
	public required EPiServer.DataAbstraction.IndexingType IndexingType { get; init; }

	/// <summary>
	/// True when the method return type is a collection/IEnumerable.
	/// Set during initialization based on Dalnonix field name type extension (e.g., _Integer vs _Integers).
	/// </summary>
	internal bool IsList { get; private set; }

	/// <summary>
	/// The element CLR type for list fields (e.g., int for _Integers, string for _Strings).
	/// For non-list fields, this equals ReturnType.
	/// </summary>
	internal Type ListElementType { get; private set; } = null!;

	/// <summary>
	/// Non-null before <see cref="ConventionComputedFieldMapper"/> is used.
	/// Typed as <see cref="Delegate"/> and cast at invocation time based on
	/// <see cref="RequiresServiceProvider"/>.
	/// </summary>
	internal required Delegate Evaluator { get; init; }

	/// <summary>
	/// Gets the <see cref="GraphPropertyDefinition"/> for component list fields (Type == GraphPropertyType.Component and IsList == true).
	/// This is needed to look up the component mapping at indexing time when the list contains IContentData instances.
	/// </summary>
	internal GraphPropertyDefinition GraphProperty { get; private set; } = null!;

	/// <summary>
	/// Initializes <see cref="IsList"/> and <see cref="ListElementType"/> based on
	/// the method's return type and the Dalnonix type extension in the field name.
	/// Called during convention initialization.
	/// </summary>
	internal void SetListMetadata(bool isList, Type listElementType)
	{
		// Both values are written in one call, so a definition never holds an IsList flag without
		// the element type that goes with it.
		IsList = isList;
		ListElementType = listElementType;
	}

	/// <summary>
	/// Initializes the graph property definition for component list fields.
	/// Called during convention initialization after schema validation.
	/// </summary>
	internal void SetGraphProperty(GraphPropertyDefinition graphProperty)
	{
		// The mapper reads this value for every computed field, not only component lists, to build
		// the indexed name and test the property type. It must therefore be set on every
		// definition before indexing, or the null default is dereferenced.
		GraphProperty = graphProperty;
	}

	/// <summary>
	/// Invokes the evaluator synchronously, passing the service provider when
	/// <see cref="RequiresServiceProvider"/> is true.
	/// Only valid when <c>IsAsync == false</c>.
	/// </summary>
	internal object? Invoke(IServiceProvider serviceProvider, object content)
	{
		try
		{
			// The explicit cast checks the stored delegate's runtime type against the expected
			// Func shape. When RequiresServiceProvider is false the provider argument is never
			// used, so a caller may pass an empty provider.
			return RequiresServiceProvider
				? ((Func<IServiceProvider, object, object?>)Evaluator)(serviceProvider, content)
				: ((Func<object, object?>)Evaluator)(content);
		}
		catch (InvalidCastException ex)
		{
			// The original InvalidCastException is kept as the inner exception. The message names
			// both the expected Func signature and the actual delegate type, which shows which
			// shape was registered.
			throw new GraphConventionException(
				$"Computed field '{FieldName}' has a delegate type mismatch. " +
				$"Expected {(RequiresServiceProvider ? "Func<IServiceProvider, object, object?>" : "Func<object, object?>")}, " +
				$"but evaluator is '{Evaluator.GetType().Name}'.",
				ex);
		}
	}

	/// <summary>
	/// Invokes the evaluator asynchronously, passing the service provider when
	/// <see cref="RequiresServiceProvider"/> is true.
	/// Only valid when <c>IsAsync == true</c>.
	/// </summary>
	internal Task<object?> InvokeAsync(IServiceProvider serviceProvider,
		object content, CancellationToken cancellationToken)
	{
		try
		{
			// Only the cast and the call that starts the task run inside this try. An exception
			// that faults the returned task is not caught here and surfaces where the caller
			// awaits it.
			return RequiresServiceProvider
				? ((Func<IServiceProvider, object, CancellationToken, Task<object?>>)Evaluator)(serviceProvider, content, cancellationToken)
				: ((Func<object, CancellationToken, Task<object?>>)Evaluator)(content, cancellationToken);
		}
		catch (InvalidCastException ex)
		{
			// Same wrapping as the synchronous path, but the message lists the
			// CancellationToken-taking signatures, so async and sync mismatches can be told apart.
			throw new GraphConventionException(
				$"Computed field '{FieldName}' has an async delegate type mismatch. " +
				$"Expected {(RequiresServiceProvider
					? "Func<IServiceProvider, object, CancellationToken, Task<object?>>"
					: "Func<object, CancellationToken, Task<object?>>")} " +
				$"but evaluator is '{Evaluator.GetType().Name}'.",
				ex);
		}
	}
}
