/*
 * The single persisted row for the wizard, kept in the CMS dynamic data store and always loaded
 * and saved under SingletonId. It holds the status, an actor and UTC time for each action, the
 * activity id cursor and the provisioning operation id. StatusMessage, IsActive and IsResetBlocked
 * are filled or computed per read and are not stored. Clone gives each reader its own copy of the
 * stored fields.
 */
using EPiServer.Data.Dynamic;

namespace Dalnonix.Graph.Cms.SmoothRebuild;

[EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
[EPiServerDataTable(TableName = "tblSystemBigTable")]
internal class SmoothRebuildState : IDynamicData
{
    /// <summary>
    /// A new Identity is built from the same fixed Guid on each access, so every load and save
    /// addresses one row.
    /// </summary>
    internal static Identity SingletonId
        => Identity.NewIdentity(Guid.Parse("a78fc3aa-5bda-4c8b-861c-5fbc6e1b800a"));

    public Identity Id { get; set; }

    public SmoothRebuildStatus Status { get; set; }

    public DateTime? StartedAt { get; set; }
    public DateTime? StoppedAt { get; set; }
    public DateTime? StartedDeltaSyncAt { get; set; }
    public DateTime? ResetAt { get; set; }
    public DateTime? CommittedAt { get; set; }
    public DateTime? AbandonedAt { get; set; }
    public DateTime? RevertedAt { get; set; }

    public string StartedBy { get; set; }
    public string StoppedBy { get; set; }
    public string ResetBy { get; set;}
    public string CommittedBy { get; set; }
    public string AbandonedBy { get; set; }
    public string RevertedBy { get; set; }

    /// <summary>
    /// Stop resets this cursor to zero.
    /// </summary>
    public long LastProcessedActivityId { get; set; }

    /// <summary>
    /// Operation id of the provisioning operation in flight, or null when there is none.
    /// </summary>
    public string? ProvisioningOperationId { get; set; }

    [EPiServerIgnoreDataMember]
    public string StatusMessage { get; set; }

    /// <summary>
    /// Provisioning, Rebuilding and Syncing count as active; any other status, such as Committed or
    /// Abandoned, does not.
    /// </summary>
    [EPiServerIgnoreDataMember]
    public bool IsActive => Status is SmoothRebuildStatus.Provisioning or SmoothRebuildStatus.Rebuilding or SmoothRebuildStatus.Syncing;

    /// <summary>
    /// Reset must not fire while a smooth rebuild (or its post-rebuild sync) is in flight because
    /// the backend account would be purged out from under the wizard.
    /// </summary>
    [EPiServerIgnoreDataMember]
    public bool IsResetBlocked => IsActive || Status is SmoothRebuildStatus.Abandoned;

    /// <summary>
    /// Copies every stored property but not StatusMessage, which the service fills after each read.
    /// </summary>
    public SmoothRebuildState Clone()
    {
        return new SmoothRebuildState()
        {
            Id = Id,
            Status = Status,
            StartedAt = StartedAt,
            StoppedAt = StoppedAt,
            StartedDeltaSyncAt = StartedDeltaSyncAt,
            ResetAt = ResetAt,
            CommittedAt = CommittedAt,
            AbandonedAt = AbandonedAt,
            RevertedAt = RevertedAt,
            StartedBy = StartedBy,
            StoppedBy = StoppedBy,
            ResetBy = ResetBy,
            CommittedBy = CommittedBy,
            AbandonedBy = AbandonedBy,
            RevertedBy = RevertedBy,
            LastProcessedActivityId = LastProcessedActivityId,
            ProvisioningOperationId = ProvisioningOperationId
        };
    }
}
