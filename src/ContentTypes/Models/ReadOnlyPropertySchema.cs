/*
 * Exposes a PropertySchema's search, index, type, list and required flags without allowing
 * changes.
 */
using System;
using System.Diagnostics;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

[DebuggerDisplay("Type = {Type}")]
internal sealed class ReadOnlyPropertySchema
{
    private readonly PropertySchema _propertySchema;

    /// <summary>
    /// A null schema throws here, so every accessor can read the wrapped schema without checking.
    /// Values are read live, not copied.
    /// </summary>
    internal ReadOnlyPropertySchema(PropertySchema propertySchema)
    {
        ArgumentNullException.ThrowIfNull(propertySchema, nameof(propertySchema));
        _propertySchema = propertySchema;
    }

    public bool Searchable
        => _propertySchema.Searchable;

    public bool Indexable
        => _propertySchema.Indexable;

    public string Type
        => _propertySchema.Type;

    public string RawType
        => _propertySchema.RawType;

    public bool IsList
        => _propertySchema.IsList;

    public bool Required
        => _propertySchema.Required;
}
