/*
 * Stands in for the host's API: EPiServer.Scheduler, scheduled jobs: the attribute that declares a
 * job class, the base class a job derives from, the stored job with its schedule and last run, and
 * the services that keep and run jobs.
 */
namespace EPiServer.Scheduler;

/// <summary>Declares the marked class as a scheduled job.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ScheduledJobAttribute : Attribute
{
    public string? DisplayName { get; set; }

    public string? Description { get; set; }

    /// <summary>The job's fixed identity, a GUID string.</summary>
    public string? GUID { get; set; }

    public ScheduledIntervalType IntervalType { get; set; }

    public int IntervalLength { get; set; }

    /// <summary>Kept out of the admin list of jobs.</summary>
    public bool Hidden { get; set; }

    public bool DefaultEnabled { get; set; }

    /// <summary>Started again after the site restarts during a run.</summary>
    public bool Restartable { get; set; }
}

public enum ScheduledIntervalType
{
    None,
    Minutes,
    Months
}

public abstract class ScheduledJobBase
{
    /// <summary>Whether Stop may be called during a run.</summary>
    public bool IsStoppable { get; protected set; }

    /// <summary>Raised with each status message the running job reports.</summary>
    public event Action<string?>? StatusChanged;

    /// <summary>Runs the job; the returned text is the run's message.</summary>
    public abstract string Execute();

    public virtual void Stop()
    {
    }

    protected void OnStatusChanged(string? statusMessage) => StatusChanged?.Invoke(statusMessage);
}

/// <summary>A job as stored: its schedule, whether it runs, and its last run.</summary>
public class ScheduledJob
{
    public Guid ID { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsRunning { get; set; }

    public DateTime LastExecution { get; set; }

    public DateTime NextExecution { get; set; }

    public bool HasLastExecutionFailed { get; set; }

    public string? LastExecutionMessage { get; set; }

    /// <summary>The status the job last reported during the current run.</summary>
    public string? CurrentStatusMessage { get; set; }
}

public interface IScheduledJobRepository
{
    ScheduledJob? Get(Guid id);

    void Save(ScheduledJob job);
}

public interface IScheduledJobExecutor
{
    /// <summary>Starts a run of the job; the task completes when the run ends.</summary>
    Task StartAsync(ScheduledJob job);

    /// <summary>Asks the running job to stop.</summary>
    void Cancel(Guid jobId);
}
