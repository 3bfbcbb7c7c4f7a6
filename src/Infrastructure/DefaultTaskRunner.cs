/*
 * Runs background work on the thread pool inside a background context carrying the indexer
 * principal, with no request context. It keeps each task in a concurrent map keyed by task id
 * while the task runs. On host shutdown StopAsync waits for every task still in that map, and a
 * task's failure is logged rather than passed to the caller.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using EPiServer.ServiceLocation;

namespace Dalnonix.Graph.Cms.Infrastructure;

/// <summary>
/// Creates background service context and then executes the provided func - no request context for background jobs.
/// </summary>
internal class DefaultTaskRunner : IHostedService, ITaskRunner
{
    private readonly IBackgroundContextFactory _backgroundContextFactory;
    private readonly ILogger<ITaskRunner> _logger;
    private readonly ConcurrentDictionary<int, Task> _runningTasks;

    public DefaultTaskRunner(IBackgroundContextFactory backgroundContextFactory, ILogger<ITaskRunner> logger)
    {
        _backgroundContextFactory = backgroundContextFactory;
        _logger = logger;
        _runningTasks = new ConcurrentDictionary<int, Task>();
    }

    public IEnumerable<Task> RunningTasks => _runningTasks.Values;

    public async Task RunAsync(Func<Task> action)
    {
        var task = Task.Run(async () =>
        {
            // The context is disposed as soon as the action finishes or fails, so the indexer
            // identity does not outlive the work.
            using (var context = _backgroundContextFactory.Create(ServiceScopeCreator.GraphIndexer))
            {
                await action();
            }
        });

        // If the id is already present, the stored task is kept.
        _runningTasks.AddOrUpdate(task.Id, task, (_, o) => o);

        try
        {
            await task;
        }
        catch (Exception ex)
        {
            // Exceptions from the action are logged and swallowed, so the task returned by
            // RunAsync always completes successfully.
            _logger.BackgroundJobFailed(ex);
        }

        // The task leaves the map after it finishes, whether it succeeded or failed, so shutdown
        // waits only for unfinished work.
        _runningTasks.TryRemove(task.Id, out _);
    }

    /// <summary>
    /// Returns a new context carrying the same indexer principal without running anything. The
    /// caller owns it and must dispose it, as RunAsync does with its own.
    /// </summary>
    public IBackgroundContext CreateIsolatedContext() => _backgroundContextFactory.Create(ServiceScopeCreator.GraphIndexer);

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await Task.WhenAll(RunningTasks);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}

internal static partial class DefaultTaskRunnerExtensions
{
    [LoggerMessage(Level = LogLevel.Error, Message = "Background job failed")]
    public static partial void BackgroundJobFailed(this ILogger<ITaskRunner> logger, Exception exception);
}
