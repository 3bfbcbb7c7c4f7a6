/*
 * Gives where a content event came from; Unknown is zero, so it is the default.
 */
namespace Dalnonix.Graph.Cms.Events;

internal enum ContentEventSource
{
    Unknown,
    EditUI,
    Import,
}
