/*
 * Closed set of link kinds that an indexed link can carry.
 */
namespace Dalnonix.Graph.Cms.Content.Models;

internal enum IndexedLinkType
{
    Inactive,
    Internal,
    Hierarchical,
    Shortcut,
    External,
    Simple,
    Graph,
}
