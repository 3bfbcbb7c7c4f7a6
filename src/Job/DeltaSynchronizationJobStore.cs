/*
 * Reads and writes the job's progress record through the Dynamic Data Store. Each call opens the
 * store for the state type, disposes it on return, and addresses the record by its fixed id.
 * Because of that id, a save overwrites the earlier progress instead of adding a row.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Dalnonix.Graph.Cms.Job;

internal sealed class DeltaSynchronizationJobStore
{
    private readonly DynamicDataStoreFactory _ddsFactory;

    public DeltaSynchronizationJobStore(DynamicDataStoreFactory ddsFactory)
    {
        _ddsFactory = ddsFactory;
    }

    public DeltaSynchronizationJobState LoadState()
    {
        using var ddStore = _ddsFactory.GetStore(typeof(DeltaSynchronizationJobState));

        // With no saved record yet, this returns a default state with activity id 0 and
        // DateTime.MinValue.
        return ddStore.Load<DeltaSynchronizationJobState>(DeltaSynchronizationJobState.SingletonId) ??
               new DeltaSynchronizationJobState();
    }

    public void SaveLastProcessedActivityId(long lastProcessedActivityId, DateTime lastSuccessfulSynchronizationTime)
    {
        using var ddStore = _ddsFactory.GetStore(typeof(DeltaSynchronizationJobState));

        // Both values are always written together, so saving one field also replaces the other.
        var state = new DeltaSynchronizationJobState
        {
            Id = DeltaSynchronizationJobState.SingletonId,
            LastProcessedActivityId = lastProcessedActivityId,
            LastSuccessfulSynchronization = lastSuccessfulSynchronizationTime
        };

        ddStore.Save(state);
    }
}
