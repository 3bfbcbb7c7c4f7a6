/*
 * Stands in for the host's API: EPiServer.Events, subscribers to the host's typed events.
 */
namespace EPiServer.Events;

public interface IEventSubscriber<in TEvent>
{
    Task HandleAsync(TEvent eventData, EventContext context, CancellationToken cancellationToken = default);
}

/// <summary>Where an event was raised.</summary>
public class EventContext
{
}
