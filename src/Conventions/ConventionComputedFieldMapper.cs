/*
 * Adds computed field values to a content item's indexed properties by running each evaluator
 * registered for its content type and converting the results into index form.
 * MapComputedFieldsAsync drives the loop and sends each result down one path by property type:
 * components through MapComponentAsync or MapComponentListAsync, rich text through
 * MapRichTextValueAsync, and date fields through MapDateTimeValue. Component properties reuse the
 * rich text and date conversions. One service scope is shared by all fields of one content item
 * and is disposed before any error is rethrown.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Graph.Cms.Content.Mapping;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Extensions;
using System.Collections;
using System.Runtime.ExceptionServices;

namespace Dalnonix.Graph.Cms.Conventions;

/// <summary>
/// Evaluates computed field definitions from <see cref="GraphConventionStore"/>
/// and adds their values to the content properties dictionary during graph indexing.
/// 
/// Computed fields are evaluated after all IContentData properties are mapped.
/// Values are added under their Dalnonix indexing field name (e.g., "NumberOfPlays_Integer")
/// as both the key and the indexed field name directly — no dictionary property lookup needed.
/// </summary>
internal sealed class ConventionComputedFieldMapper
{
	private GraphConventionStore _conventionStore;
	private XhtmlStringMapper _xhtmlStringMapper;
	private IServiceScopeFactory _scopeFactory;

	public ConventionComputedFieldMapper(GraphConventionStore conventionStore,
		XhtmlStringMapper xhtmlStringMapper,
		IServiceScopeFactory scopeFactory)
	{
		_conventionStore = conventionStore;
		_xhtmlStringMapper = xhtmlStringMapper;
		_scopeFactory = scopeFactory;
	}

	/// <summary>
	/// Evaluates all computed fields registered for this content type and adds
	/// them to the content properties dictionary. Called from the custom
	/// DalnonixContentBaseConverter for any content instance with conventions.
	/// 
	/// The contentType passed here is the runtime type being indexed, which may be a subclass
	/// of the type the conventions were registered against. GraphConventionStore.GetFieldConventions
	/// handles subclass fallback.
	/// </summary>
	public async ValueTask MapComputedFieldsAsync(
		IContentData content,
		ContentType contentType,
		IContent? currentContent,
		string language,
		IDictionary<string, object?> properties,
		CancellationToken cancellationToken)
	{
		FieldConventions? conventions = _conventionStore.GetFieldConventions(contentType);
		// Content types with no registered conventions leave the properties dictionary untouched.
		if (conventions is null) return;

		// Create one IServiceScope per indexed content — shared across
		// all requires-service computed fields for that content.
		AsyncServiceScope scope = conventions.RequiresServiceProvider
			? _scopeFactory.CreateAsyncScope()
			: default;

		// The exception is held rather than thrown at once, so the scope can be disposed first and
		// the original error rethrown afterwards.
		Exception? caught = null;

		try
		{
			// Evaluators that take no provider ignore this argument, so an empty provider is
			// passed instead of a scope when no field needs one.
			IServiceProvider scopedProvider = conventions.RequiresServiceProvider
				? scope.ServiceProvider
				: NullServiceProvider.Instance;

			foreach (ComputedFieldDefinition field in conventions.ComputedFields)
			{
				// The indexed name is derived from the field's GraphProperty, so SetGraphProperty
				// must have run on every definition.
				string indexedName = PropertyKeyMapper.MapToIndexingFormat(
					new PropertySchema(field.GraphProperty), skipTypeSuffix: false);

				// Both the raw field name and its indexed form are checked before the evaluator
				// runs. A clash with a native property, or with an earlier computed field that
				// produced the same indexed name, aborts the whole content item.
				if (properties.ContainsKey(field.FieldName) || properties.ContainsKey(indexedName))
				{
					throw new GraphConventionException(
						$"Failed to add computed field '{field.FieldName}' to indexed content. A property with the same name already exists.");
				}

				object? value = field.IsAsync
					? await field.InvokeAsync(scopedProvider, content, cancellationToken)
					: field.Invoke(scopedProvider, content);

				// Null results skip the component and rich text conversions and are stored as
				// null. A component value whose type has no registered mapping is stored exactly
				// as the evaluator returned it.
				if (value is not null && field.GraphProperty.Type == GraphPropertyType.Component)
				{
					ConventionComponentMapping? mapping = _conventionStore.GetComponentMapping(field.GraphProperty.ComponentTypeName!);
					if (mapping is not null)
					{
						value = field.IsList
							? await MapComponentListAsync(mapping, (IEnumerable)value, currentContent, language, cancellationToken)
							: await MapComponentAsync(mapping, value, currentContent, language, cancellationToken);
					}
				}
				else if (value is not null && field.GraphProperty.Type == GraphPropertyType.RichText)
				{
					value = await MapRichTextValueAsync(value, field.IndexingType, currentContent, language, cancellationToken);
				}
				else if (field.GraphProperty.Type == GraphPropertyType.DateTime)
				{
					// Unlike the branches above, this one also runs for null, which
					// MapDateTimeValue returns unchanged.
					value = MapDateTimeValue(value);
				}

				// Dalnonix field name is the key — matches exactly what
				// DalnonixContentBaseConverter.IndexProperty uses for native properties.
				properties[indexedName] = value;
			}
		}
		catch (Exception ex)
		{
			caught = ex;
		}

		if (conventions.RequiresServiceProvider)
		{
			// DisposeAsync runs outside the catch block — never inside a catch handler
			await scope.DisposeAsync();
		}

		// Capture and Throw rethrow the stored exception with its original stack trace instead of
		// starting a new one here.
		if (caught is not null) ExceptionDispatchInfo.Capture(caught).Throw();
	}

	private async ValueTask<Dictionary<string, object?>> MapComponentAsync(
		ConventionComponentMapping mapping,
		object component,
		IContent? currentContent,
		string language,
		CancellationToken cancellationToken)
	{
		// Keys compare case-insensitively, so two accessors whose keys differ only in case write
		// to one entry and the later accessor wins.
		Dictionary<string, object?> dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
		foreach (ConventionComponentPropertyAccessor accessor in mapping.Accessors)
		{
			object? value = accessor.GetValue(component);
			// Apply existing mapping logic for value transformation based on type
			if (accessor.Property.Type == GraphPropertyType.RichText)
			{
				value = await MapRichTextValueAsync(value, accessor.IndexingType, currentContent, language, cancellationToken);
			}
			else if (accessor.Property.Type == GraphPropertyType.DateTime && value != null)
			{
				value = MapDateTimeValue(value);
			}

			dict[accessor.IndexingKey] = value;
		}

		return dict;
	}

	private async ValueTask<List<Dictionary<string, object?>>> MapComponentListAsync(
		ConventionComponentMapping mapping,
		IEnumerable items,
		IContent? currentContent,
		string language,
		CancellationToken cancellationToken)
	{
		List<Dictionary<string, object?>> result = new();
		foreach (object item in items)
		{
			// Null items are skipped, so a list of three items with one null yields two
			// dictionaries.
			if (item != null)
			{
				result.Add(await MapComponentAsync(mapping, item, currentContent, language, cancellationToken));
			}
		}

		return result;
	}

	/// <summary>
	/// Maps DateTime or DateTimeOffset values to timestamps, handling both single values and collections.
	/// Mirrors the pattern used in DalnonixContentBaseConverter for native IContentData properties.
	/// </summary>
	private static object? MapDateTimeValue(object value)
	{
		// Check if value is a collection
		if (value is IEnumerable enumerable)
		{
			// Any collection becomes a list of DateTimeOffset. DateTime items are converted,
			// DateTimeOffset items are kept and other items are dropped, so a list of a DateTime,
			// the number 5 and a DateTimeOffset gives two entries.
			var timestamps = new List<DateTimeOffset>();
			foreach (var item in enumerable)
			{
				if (item is DateTime dt)
				{
					timestamps.Add(dt.ToTimeStamp());
				}
				else if (item is DateTimeOffset dto)
				{
					timestamps.Add(dto);
				}
			}
			return timestamps;
		}

		// Single DateTime value
		if (value is DateTime dateTime)
		{
			return dateTime.ToTimeStamp();
		}

		// A single DateTimeOffset, a null or any other value is returned unchanged.
		return value;
	}

	/// <summary>
	/// Maps XhtmlString values to IRichTextModel for RichText and ExtendedRichText properties.
	/// The indexingType parameter determines whether to use Default (value_t) or VeryLongString (value_ts) tokenizer.
	/// </summary>
	private async ValueTask<object?> MapRichTextValueAsync(
		object value,
		IndexingType indexingType,
		IContent? currentContent,
		string language,
		CancellationToken cancellationToken)
	{
		// For a collection only XhtmlString items are mapped and the rest are dropped. Each item
		// is awaited in turn, so the result keeps the input order.
		if (value is IEnumerable enumerable)
		{
			var models = new List<object>();
			foreach (var item in enumerable)
			{
				if (item is XhtmlString xhtml)
				{
					models.Add(await _xhtmlStringMapper.MapToModelAsync(xhtml, currentContent, language, indexingType, cancellationToken));
				}
			}
			return models;
		}

		if (value is XhtmlString xhtmlValue)
		{
			return await _xhtmlStringMapper.MapToModelAsync(xhtmlValue, currentContent, language, indexingType, cancellationToken);
		}

		// Values that are neither an XhtmlString nor a collection, including null, are returned
		// unchanged.
		return value;
	}

	/// <summary>
	/// Answers null for every service type and is used in place of a scoped provider when no field
	/// of the content type needs one.
	/// </summary>
	private sealed class NullServiceProvider : IServiceProvider
	{
		public static readonly NullServiceProvider Instance = new();

		public object? GetService(Type serviceType) => null;
	}
}
