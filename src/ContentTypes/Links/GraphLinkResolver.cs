/*
 * Gathers every registered IGraphLink into a new dictionary on each call, keyed by the upper-cased
 * link name and compared ignoring case. When two links share a name, the first one enumerated is
 * kept and a warning is logged for the later one.
 */
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.ContentTypes.Links;

internal sealed class GraphLinkResolver(IEnumerable<IGraphLink> graphLinks, ILogger<GraphLinkResolver> logger)
{
    public Dictionary<string, ContentLinkSchema> GetLinks()
    {
        var linkDictionary = new Dictionary<string, ContentLinkSchema>(StringComparer.OrdinalIgnoreCase);

        foreach (var graphLink in graphLinks)
        {
            // Upper-casing makes the stored keys uniform, so "Items" and "ITEMS" collide and both
            // are returned under "ITEMS".
            var name = graphLink.Name.ToUpperInvariant();
            var link = new ContentLinkSchema(graphLink.FromField, graphLink.ToField);
            if (!linkDictionary.TryAdd(name, link))
            {
                logger.DuplicateGraphLinkName(name);
            }
        }

        return linkDictionary;
    }
}

internal static partial class GraphLinkResolverLoggerExtensions
{
    [LoggerMessage(Level = LogLevel.Warning, EventId = 20, Message = "A graph link with the name '{LinkName}' has already been added. Graph link names must be unique. The duplicate link will be ignored.")]
    public static partial void DuplicateGraphLinkName(this ILogger<GraphLinkResolver> logger, string linkName);
}
