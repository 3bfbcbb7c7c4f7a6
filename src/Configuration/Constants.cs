/*
 * Default polling intervals of the scheduled synchronization job.
 */
namespace Dalnonix.Graph.Cms.Constants;

internal static class ScheduleJob
{
    public static readonly TimeSpan CheckStatusInterval = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan CheckStatusSleepOnFailure = TimeSpan.FromSeconds(10);
}
