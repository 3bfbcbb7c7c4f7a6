/*
 * Base for stoppable scheduled indexing jobs: it bridges the scheduler's synchronous Execute to an
 * abstract ExecuteAsync and turns Stop into cancellation of a token source owned by the instance.
 * Subclasses pass CancellationTokenSource.Token into their work, and Dispose releases the source.
 */
using EPiServer.PlugIn;
using EPiServer.Scheduler;

namespace Dalnonix.Graph.Cms.Job;

/// <summary>
/// Base class for the content indexing ScheduledJob logic
/// Contains contract and the logic to correctly run and cancel the job
/// </summary>
internal abstract class ContentIndexingJobBase : ScheduledJobBase, IDisposable
{
    private bool _disposed;

    protected ContentIndexingJobBase()
    {
        IsStoppable = true;
        // One source per job instance; once cancelled it stays cancelled.
        CancellationTokenSource = new CancellationTokenSource();
    }

    protected CancellationTokenSource CancellationTokenSource { get; }

    /// <summary>
    /// Executes the job asynchronously
    /// </summary>
    protected abstract Task<string> ExecuteAsync();

    /// <summary>
    /// Executes the job synchronously. Calls <see cref="ExecuteAsync"/> internally
    /// </summary>
    public override string Execute()
    {
        // Blocks the calling thread until the async work finishes; GetAwaiter().GetResult()
        // rethrows the original exception rather than an AggregateException.
        return ExecuteAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Method called by Dalnonix when canceling the job. Marks cancellation token as cancel requested.
    /// </summary>
    public override void Stop()
    {
        // The check makes repeated Stop calls do nothing after the first.
        if (!CancellationTokenSource.IsCancellationRequested)
        {
            CancellationTokenSource.Cancel();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                CancellationTokenSource.Dispose();
            }

            _disposed = true;
        }
    }
}
