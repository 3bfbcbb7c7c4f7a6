/*
 * Wraps an IndexedContent for indexing. It surfaces key, type name and locale from its metadata,
 * and lets callers add properties only under keys not yet used.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Dalnonix.Graph.Cms.Content.Models;

internal sealed class ContentModel
{
    internal ContentModel(IndexedContent indexedContent)
    {
        IndexedContent = indexedContent;
    }

    internal IndexedContent IndexedContent { get; }

    public string Key => IndexedContent.Metadata.Key;

    public string ContentType => IndexedContent.TypeName;

    private IEnumerable<string> _contentTypes;
    public IEnumerable<string> ContentTypes
    {
        get
        {
            // The type list is copied once on first read and wrapped read-only, so later changes
            // to Metadata.Types are not seen.
            _contentTypes ??=
                new ReadOnlyCollection<string>(IndexedContent.Metadata.Types.ToList());

            return _contentTypes;
        }
    }

    public string Locale => IndexedContent.Metadata.Locale;

    public bool TryAddProperty(string key, object value)
    {
        // An existing key returns false both here and from TryAdd, so a value already present is
        // never overwritten.
        if (!IsPropertyKeyAvailable(key))
        {
            return false;
        }

        return IndexedContent.Properties.TryAdd(key, value);
    }

    public bool IsPropertyKeyAvailable(string key)
    {
        if (IndexedContent.Properties.ContainsKey(key))
        {
            return false;
        }

        return true;
    }
}
