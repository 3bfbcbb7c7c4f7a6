/*
 * Bundles one item, its content type and an optional fallback language with a Data dictionary.
 */
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content;

public record ContentMappingContext(
    ContentType ContentType,
    IContent Content,
    string? FallbackForLanguage)
{
    /// <summary>
    /// A with-expression copy shares this same dictionary instance, because record copies are
    /// shallow.
    /// </summary>
    internal Dictionary<string, object> Data { get; init; } = new();
}
