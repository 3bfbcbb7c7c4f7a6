/*
 * Takes no arguments, so implementations must find the event source on their own.
 */
namespace Dalnonix.Graph.Cms.Events;

internal interface IContentEventSourceResolver
{
    ContentEventSource Resolve();
}
