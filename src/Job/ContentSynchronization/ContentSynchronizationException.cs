/*
 * Signals a failed content synchronization, optionally wrapping the underlying cause as the inner
 * exception.
 */
namespace Dalnonix.Graph.Cms.Job.ContentSynchronization;

internal sealed class ContentSynchronizationException : Exception
{
    public ContentSynchronizationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public ContentSynchronizationException(string message)
        : base(message)
    {
    }
}
