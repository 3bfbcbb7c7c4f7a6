/*
 * Gives activity log truncation a limit taken from the last activity id in the delta
 * synchronization store, loading the state on every read so the limit follows the latest save.
 * ActivityDate is null, so no date limit applies.
 */
using EPiServer.DataAbstraction.Activities;

namespace Dalnonix.Graph.Cms.Job;

/// <summary>
/// Class used to override the system activity truncation and apply logic that does not allow
/// removing records from the activity logs when delta synchronization has failed to complete.
/// </summary>
internal class DeltaSynchronizationActivityTruncateRestriction : ITruncateRestriction
{
    private DeltaSynchronizationJobStore _deltaSynchronizationJobStore;

    public DeltaSynchronizationActivityTruncateRestriction(DeltaSynchronizationJobStore deltaSynchronizationJobStore)
    {
        _deltaSynchronizationJobStore = deltaSynchronizationJobStore;
    }

    public long? ActivityId
    {
        get
        {
            return _deltaSynchronizationJobStore.LoadState().LastProcessedActivityId;
        }
    }

    public DateTime? ActivityDate => null;
}
