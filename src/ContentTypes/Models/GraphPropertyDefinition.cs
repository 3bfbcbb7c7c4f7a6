/*
 * Describes one field of a query schema type as an immutable record: a name, a value kind, an
 * indexing mode, list and required flags, and a component type name used only for the Component
 * kind. The static factories are the usual way in. Each one fixes the kind and list flag and
 * passes the rest to the internal constructor, where the name and component checks happen. Scalar
 * factories default to Queryable and Json always uses Default. The Component and ContentReference
 * factories take no indexing mode, so they get the constructor's Queryable default. PropertySchema
 * later reads the kind, indexing mode and flags back to build the field's query type.
 */
using System;

namespace Dalnonix.Graph.Cms.ContentTypes.Models
{
    /// <summary>
    /// Represents an Dalnonix Graph property definition.
    /// </summary>
    /// <param name="Name">The name of the property.</param>
    /// <param name="Type">The Dalnonix Graph property type.</param>
    /// <param name="IndexingMode">The indexing mode for the property.</param>
    /// <param name="IsList">Indicates whether the property is a list.</param>
    /// <param name="Required">Indicates whether the property is required.</param>
    /// <param name="ComponentTypeName">The name of the component type for embedded content types. Required when <paramref name="Type" /> is <see cref="GraphPropertyType.Component" />, ignored otherwise.</param>
    public sealed record GraphPropertyDefinition
    {
        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a string type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="indexingMode">The indexing mode for the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a string property.</returns>
        public static GraphPropertyDefinition String(string name, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool required = false)
            => new(name, GraphPropertyType.String, indexingMode, false, required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a string list type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="indexingMode">The indexing mode for the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a string list property.</returns>
        public static GraphPropertyDefinition StringList(string name, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool required = false)
            => new(name, GraphPropertyType.String, indexingMode, true, required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for an integer type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="indexingMode">The indexing mode for the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for an integer property.</returns>
        public static GraphPropertyDefinition Integer(string name, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool required = false)
            => new(name, GraphPropertyType.Integer, indexingMode, false, required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for an integer list type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="indexingMode">The indexing mode for the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for an integer list property.</returns>
        public static GraphPropertyDefinition IntegerList(string name, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool required = false)
            => new(name, GraphPropertyType.Integer, indexingMode, true, required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a float type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="indexingMode">The indexing mode for the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a float property.</returns>
        public static GraphPropertyDefinition Float(string name, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool required = false)
            => new(name, GraphPropertyType.Float, indexingMode, false, required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a float list type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="indexingMode">The indexing mode for the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a float list property.</returns>
        public static GraphPropertyDefinition FloatList(string name, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool required = false)
            => new(name, GraphPropertyType.Float, indexingMode, true, required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a boolean type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="indexingMode">The indexing mode for the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a boolean property.</returns>
        public static GraphPropertyDefinition Boolean(string name, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool required = false)
            => new(name, GraphPropertyType.Boolean, indexingMode, false, required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a boolean list type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="indexingMode">The indexing mode for the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a boolean list property.</returns>
        public static GraphPropertyDefinition BooleanList(string name, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool required = false)
            => new(name, GraphPropertyType.Boolean, indexingMode, true, required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a datetime type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="indexingMode">The indexing mode for the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a datetime property.</returns>
        public static GraphPropertyDefinition DateTime(string name, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool required = false)
            => new(name, GraphPropertyType.DateTime, indexingMode, false, required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a datetime list type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="indexingMode">The indexing mode for the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a datetime list property.</returns>
        public static GraphPropertyDefinition DateTimeList(string name, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool required = false)
            => new(name, GraphPropertyType.DateTime, indexingMode, true, required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a JSON type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a JSON property.</returns>
        public static GraphPropertyDefinition Json(string name, bool required = false)
            => new(name, GraphPropertyType.Json, GraphIndexingMode.Default, required: required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a component type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="componentTypeName">The name of the component type.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a component property.</returns>
        public static GraphPropertyDefinition Component(string name, string componentTypeName, bool required = false)
            => new(name, GraphPropertyType.Component, required: required, componentTypeName: componentTypeName);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a component list type property.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="componentTypeName">The name of the component type.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a component list property.</returns>
        public static GraphPropertyDefinition ComponentList(string name, string componentTypeName, bool required = false)
            => new(name, GraphPropertyType.Component, isList: true, required: required, componentTypeName: componentTypeName);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a content reference type property.
        /// Content reference properties are always <see cref="GraphIndexingMode.Queryable"/>.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a content reference property.</returns>
        internal static GraphPropertyDefinition ContentReference(string name, bool required = false)
            => new(name, GraphPropertyType.ContentReference, required: required);

        /// <summary>
        /// Creates a <see cref="GraphPropertyDefinition"/> for a content reference list type property.
        /// Content reference list properties are always <see cref="GraphIndexingMode.Queryable"/>.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="required">Indicates whether the property is required.</param>
        /// <returns>A <see cref="GraphPropertyDefinition"/> for a content reference list property.</returns>
        internal static GraphPropertyDefinition ContentReferenceList(string name, bool required = false)
            => new(name, GraphPropertyType.ContentReference, isList: true, required: required);

        /// <summary>
        /// Every factory builds through this constructor. Its parameters are in the same order as
        /// Deconstruct's outputs, and the defaults give a non-list, optional, Queryable field. For
        /// example, StringList("tags") arrives here as ("tags", String, Queryable, true, false,
        /// null) and yields Name "tags", IsList true, Required false and ComponentTypeName null.
        /// </summary>
        internal GraphPropertyDefinition(string name, GraphPropertyType type, GraphIndexingMode indexingMode = GraphIndexingMode.Queryable, bool isList = false, bool required = false, string? componentTypeName = null)
        {
            // A null, empty or whitespace-only name is rejected before any property is set: null
            // raises ArgumentNullException and blank text raises ArgumentException.
            System.ArgumentException.ThrowIfNullOrWhiteSpace(name);

            // The name is kept exactly as given, with no trimming or case change;
            // GraphPropertyDefinitionNameComparer later compares these names ignoring case.
            Name = name;
            Type = type;
            // The indexing mode is stored with no check against the kind; PropertySchema derives
            // Searchable and Indexable from it, with Searchable implying Indexable, and overrides
            // both for RichText.
            IndexingMode = indexingMode;
            // The kind always names the item type, and IsList alone decides the list wrapping,
            // which is why String and StringList share GraphPropertyType.String.
            IsList = isList;
            // In PropertySchema, Required adds the non-null marker to the whole field; list items
            // get that marker whether or not the field is required.
            Required = required;

            // The component type name is only checked and stored for the Component kind, and for
            // any other kind a supplied value is dropped. For example, new("title",
            // GraphPropertyType.String, componentTypeName: "Hero") keeps ComponentTypeName null,
            // while Component("hero", "Hero") stores "Hero".
            if (type == GraphPropertyType.Component)
            {
                // PropertySchema resolves a Component field's raw type from this name, so null,
                // empty and whitespace names all fail here. Component lists get the same check
                // because IsList plays no part in this test.
                if (string.IsNullOrWhiteSpace(componentTypeName))
                {
                    // The message names the ComponentTypeName property while ParamName is the
                    // constructor argument componentTypeName; the throw happens before any
                    // instance is returned.
                    throw new ArgumentException(
                        $"{nameof(ComponentTypeName)} must be specified for {nameof(GraphPropertyType.Component)} type properties.",
                        nameof(componentTypeName));
                }

                // From here, every Component instance built by this constructor has a non-blank
                // ComponentTypeName. With-expressions and init setters change values without
                // running the constructor, so this pairing is only guaranteed for instances built
                // here.
                ComponentTypeName = componentTypeName;
            }
        }

        /// <summary>
        /// The name of the property.
        /// </summary>
        public string Name { get; init; }

        /// <summary>
        /// The Dalnonix Graph property type.
        /// </summary>
        public GraphPropertyType Type { get; init; }

        /// <summary>
        /// The indexing mode for the property.
        /// </summary>
        public GraphIndexingMode IndexingMode { get; init; }

        /// <summary>
        /// Indicates whether the property is a list.
        /// </summary>
        public bool IsList { get; init; }

        /// <summary>
        /// Indicates whether the property is required.
        /// </summary>
        public bool Required { get; init; }

        /// <summary>
        /// The name of the component type for embedded content types.
        /// </summary>
        public string? ComponentTypeName { get; init; }

        /// <summary>
        /// Lets callers unpack a definition positionally, as in var (name, type, mode, isList,
        /// required, componentTypeName) = definition. The output order matches the constructor's
        /// parameter order, so adding or reordering properties needs the same change in both
        /// places.
        /// </summary>
        public void Deconstruct(out string name, out GraphPropertyType type, out GraphIndexingMode indexingMode, out bool isList, out bool required, out string? componentTypeName)
        {
            // Each output is read from the current property value, so the results include changes
            // made through object initializers or with-expressions.
            name = Name;
            type = Type;
            indexingMode = IndexingMode;
            isList = IsList;
            required = Required;
            // For instances built by the constructor, this comes out null for every kind except
            // Component.
            componentTypeName = ComponentTypeName;
        }
    }
}
