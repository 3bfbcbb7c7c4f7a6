/*
 * Stands in for the host CMS: its scheduler. The jobs are the [ScheduledJob] classes of the loaded
 * assemblies, their records kept in memory. A run builds the job from the services and executes it
 * on a background task, keeping the status messages it reports, its result and whether it failed;
 * Cancel asks a stoppable job to stop. Once started, a loop runs the jobs whose next execution has
 * come, and schedules enabled interval jobs again after each run unless the run was rescheduled.
 */
using System.Collections.Concurrent;
using System.Reflection;
using EPiServer.Scheduler;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EPiServer.Hosting;

public sealed class ScheduledJobs : IScheduledJobRepository, IScheduledJobExecutor
{
    private readonly Dictionary<Guid, (Type Type, ScheduledJobAttribute Attribute)> _types = [];
    private readonly ConcurrentDictionary<Guid, ScheduledJob> _jobs = new();
    private readonly ConcurrentDictionary<Guid, ScheduledJobBase> _running = new();
    private readonly IServiceProvider _services;
    private readonly ILogger<ScheduledJobs> _logger;

    public ScheduledJobs(IServiceProvider services, ILogger<ScheduledJobs> logger)
    {
        (_services, _logger) = (services, logger);
        foreach (var type in CmsStandInServiceCollectionExtensions.SiteAssemblies()
            .SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && typeof(ScheduledJobBase).IsAssignableFrom(t)))
        {
            if (type.GetCustomAttribute<ScheduledJobAttribute>() is { GUID: not null } attribute)
            {
                var id = Guid.Parse(attribute.GUID);
                _types[id] = (type, attribute);
                _jobs[id] = new ScheduledJob { ID = id, IsEnabled = attribute.DefaultEnabled, NextExecution = Next(attribute, attribute.DefaultEnabled) };
            }
        }
    }

    public ScheduledJob? Get(Guid id) => _jobs.GetValueOrDefault(id);

    public void Save(ScheduledJob job) => _jobs[job.ID] = job;

    /// <summary>The jobs with what their attribute says of them, for the admin's list.</summary>
    public IEnumerable<(ScheduledJob Job, ScheduledJobAttribute Attribute)> List() => _jobs.Values.Select(j => (j, _types[j.ID].Attribute)).ToList();

    public Task StartAsync(ScheduledJob job)
    {
        var record = _jobs[job.ID];
        lock (record)
        {
            if (record.IsRunning) return Task.CompletedTask;
            (record.IsRunning, record.CurrentStatusMessage) = (true, null);
        }

        return Task.Run(() => Run(record));
    }

    public void Cancel(Guid jobId)
    {
        if (_running.TryGetValue(jobId, out var job) && job.IsStoppable) job.Stop();
    }

    /// <summary>Starts, every few seconds until stopped, the jobs whose next execution has come.</summary>
    public async Task RunScheduleAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        do
        {
            foreach (var job in _jobs.Values.Where(j => !j.IsRunning && j.NextExecution != DateTime.MinValue && j.NextExecution <= DateTime.Now))
            {
                _ = StartAsync(job);
            }
        }
        while (await timer.WaitForNextTickAsync(cancellationToken));
    }

    private static DateTime Next(ScheduledJobAttribute attribute, bool enabled) => !enabled ? DateTime.MinValue : attribute.IntervalType switch
    {
        ScheduledIntervalType.Minutes => DateTime.Now.AddMinutes(attribute.IntervalLength),
        ScheduledIntervalType.Months => DateTime.Now.AddMonths(attribute.IntervalLength),
        _ => DateTime.MinValue,
    };

    private void Run(ScheduledJob record)
    {
        (var started, var next) = (DateTime.UtcNow, record.NextExecution);
        string? message;
        var failed = false;
        using var scope = _services.CreateScope();
        var job = (ScheduledJobBase)ActivatorUtilities.CreateInstance(scope.ServiceProvider, _types[record.ID].Type);
        job.StatusChanged += status => record.CurrentStatusMessage = status;
        _running[record.ID] = job;
        try
        {
            message = job.Execute();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Scheduled job {Job} failed.", record.ID);
            (message, failed) = (exception.Message, true);
        }
        finally
        {
            _running.TryRemove(record.ID, out _);
            (job as IDisposable)?.Dispose();
        }

        lock (record)
        {
            (record.LastExecution, record.LastExecutionMessage, record.HasLastExecutionFailed) = (started, message, failed);
            (record.IsRunning, record.CurrentStatusMessage) = (false, null);
            // A next execution set while the job ran (such as "run again now") stands.
            if (record.NextExecution == next) record.NextExecution = Next(_types[record.ID].Attribute, record.IsEnabled);
        }
    }
}
