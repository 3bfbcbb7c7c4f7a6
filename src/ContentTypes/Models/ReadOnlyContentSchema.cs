/*
 * Gives a read-only view over a ContentSchema. Scalar values are forwarded live, and the
 * parent-type list and property map are copied on first read and cached afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

[DebuggerDisplay("Name = {Name}")]
internal sealed class ReadOnlyContentSchema
{
    private readonly ContentSchema _schema;
    private IEnumerable<string> _contentTypes;
    private IReadOnlyDictionary<string, ReadOnlyPropertySchema> _properties;

    internal ReadOnlyContentSchema(ContentSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema, nameof(schema));

        _schema = schema;
    }

    public string Name
        => _schema.Name;

    public bool Abstract
        => _schema.Abstract;

    public string Description
        => _schema.Description;

    public IEnumerable<string> ContentTypes
    {
        get
        {
            // The parent-type snapshot is taken on first read, so later changes to the wrapped
            // schema's ContentType are not seen here.
            _contentTypes ??= _schema.ContentType.ToArray();
            return _contentTypes;
        }
    }

    public bool IsComponent
        => _schema.IsComponent;

    public IReadOnlyDictionary<string, ReadOnlyPropertySchema> Properties
    {
        get
        {
            // A null property map yields an empty case-insensitive dictionary. Two source keys
            // that differ only in case make ToDictionary throw, because the copy ignores case.
            _properties ??= new ReadOnlyDictionary<string, ReadOnlyPropertySchema>(
                _schema.Properties?
                    .ToDictionary(
                        kvp => kvp.Key,
                        kvp => new ReadOnlyPropertySchema(kvp.Value),
                        StringComparer.OrdinalIgnoreCase
                    ) ?? new(StringComparer.OrdinalIgnoreCase)
            );

            return _properties;
        }
    }

    public bool HasProperty(string propertyName)
    {
        // This reads the live wrapped map with that map's own comparer rather than the cached
        // copy, so its answer can differ from Properties.
        return _schema.Properties?.ContainsKey(propertyName) ?? false;
    }
}
