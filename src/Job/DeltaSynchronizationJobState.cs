/*
 * Holds the one persisted progress record for delta indexing: the last processed activity id and
 * the time of the last successful run.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Dalnonix.Graph.Cms.Job;

/// <summary>
/// The store is created on first use and remapped when this class's properties change.
/// </summary>
[EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
[EPiServerDataTable(TableName = "tblSystemBigTable")]
internal sealed class DeltaSynchronizationJobState : IDynamicData
{
    /// <summary>
    /// A fixed id makes every load and save address the same single record.
    /// </summary>
    public static readonly Guid SingletonId = new Guid("FE65E881-34C8-439D-AC82-066ABF532EA1");

    public long LastProcessedActivityId { get; set; }

    public DateTime LastSuccessfulSynchronization { get; set; }

    public void Deconstruct(out long lastProcessedActivityId, out DateTime lastSuccessfulSynchronizationTime)
    {
        lastProcessedActivityId = LastProcessedActivityId;
        lastSuccessfulSynchronizationTime = LastSuccessfulSynchronization;
    }

    /// <summary>
    /// Even a freshly constructed instance maps to that singleton record.
    /// </summary>
    public Identity Id { get; set; } = Identity.NewIdentity(SingletonId);
}
