/*
 * Builds a case-insensitive lookup of schema links from every registered graph link, keyed by
 * upper-cased link name. When two links share a name, it logs a warning and keeps the first
 * instead of throwing.
 */
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.ContentTypes.Links;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using System;
using System.Collections.Generic;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal sealed class GraphLinkResolver
{
    private readonly IEnumerable<IGraphLink> _graphLinks;
    private readonly ILogger<GraphLinkResolver> _logger;

    public GraphLinkResolver(IEnumerable<IGraphLink> graphLinks, ILogger<GraphLinkResolver> logger)
    {
        _graphLinks = graphLinks;
        _logger = logger;
    }

    public Dictionary<string, ContentLinkSchema> GetLinks()
    {
        // Because the comparer ignores case, "Related" and "related" collide, and every key is
        // stored upper-cased.
        var graphLinks = new Dictionary<string, ContentLinkSchema>(StringComparer.OrdinalIgnoreCase);

        foreach (var graphLink in _graphLinks)
        {
            var linkName = graphLink.Name.ToUpperInvariant();
            // The constructor throws on a blank field name, so one bad link stops the whole lookup
            // from being built.
            var link = new ContentLinkSchema(graphLink.FromField, graphLink.ToField);

            // On a duplicate the earlier link stays and this one is dropped.
            if (graphLinks.TryAdd(linkName, link) is false)
            {
                _logger.DuplicateGraphLinkName(linkName);
            }
        }

        return graphLinks;
    }
}

internal static partial class GraphLinkResolverLoggerExtensions
{
    [LoggerMessage(
        EventId = 20,
        Level = LogLevel.Warning,
        Message = "A graph link with the name '{LinkName}' has already been added. Graph link names must be unique. The duplicate link will be ignored."
    )]
    public static partial void DuplicateGraphLinkName(this ILogger<GraphLinkResolver> logger, string linkName);
}
