/*
 * Records a directed link from the schema holding a linking field to the schema it points at.
 */
using System;
using System.Diagnostics;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

[DebuggerDisplay("{From}: {To}")]
internal sealed class ContentLinkSchema
{
    public ContentLinkSchema(string from, string to)
    {
        // Both names must be non-blank here, although the init setters can still replace them in
        // an object initializer.
        ArgumentException.ThrowIfNullOrWhiteSpace(from);
        ArgumentException.ThrowIfNullOrWhiteSpace(to);

        From = from;
        To = to;
    }

    /// <summary>
    /// The type name of the schema that contains the field that links to 
    /// another schema.
    /// </summary>
    public string From { get; init; }

    /// <summary>
    /// The type name of the schema that is linked to.
    /// </summary>
    public string To { get; init; }
}
