/*
 * Stands in for the host's API: EPiServer.DataAbstraction.Activities, the activity log the host
 * writes for changes to content, content types and access rights, and the query service over it.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.Security;

namespace EPiServer.DataAbstraction.Activities;

public abstract class Activity
{
    public long ID { get; set; }
    public string ActivityType { get; set; } = string.Empty;
    public int Action { get; set; }
    public DateTime Created { get; set; }
}

public enum ContentActionType
{
    None = 0,
    Saved,
    Published,
    ScheduledPublished,
    PublishedScheduled,
    Rejected,
    Approved,
    ApprovedSourceRejectTarget,
    Moved,
    Deleted,
}

public class ContentActivity : Activity
{
    public ContentActivity() => ActivityType = "Content";

    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    public Guid ContentGuid { get; set; }
    public CultureInfo? Language { get; set; }
    public string? Variation { get; set; }
    public ContentActionType ActionType { get => (ContentActionType)Action; set => Action = (int)value; }
}

public class ContentPublishActivity : ContentActivity
{
    /// <summary>The status of the version before the action.</summary>
    public VersionStatus PreviousStatus { get; set; }
}

public class ContentMoveActivity : ContentActivity
{
    public ContentReference NewParent { get; set; } = ContentReference.EmptyReference;
}

public class ContentDeleteActivity : ContentActivity { }

/// <summary>Content and its descendants deleted for good (emptied from the trash).</summary>
public class ContentDeletedItemsActivity : ContentDeleteActivity
{
    public IEnumerable<Guid> DeletedIdentities { get; set; } = [];
}

public class ContentDeleteLanguageActivity : ContentDeleteActivity { }

public class ContentDeleteVersionActivity : ContentDeleteActivity { }

public enum ContentTypeAction
{
    Saved = 1,
    Deleted = 2,
}

public class ContentTypeActivity : Activity
{
    public ContentTypeActivity() => ActivityType = "ContentType";

    public string Name { get; set; } = string.Empty;
}

public class ContentTypeSavedActivity : ContentTypeActivity
{
    public VersionComponent? Change { get; set; }
}

public class ContentSecurityActivity : Activity
{
    public ContentSecurityActivity() => ActivityType = "ContentSecurity";

    public Guid ContentGuid { get; set; }
    public IEnumerable<AccessControlEntry> Entries { get; set; } = [];
    public IEnumerable<AccessControlEntry> PreviousEntries { get; set; } = [];
}

public enum ActivityOrder
{
    ById,
    ActivityIdDesc,
}

public class ActivityQuery
{
    /// <summary>The lowest activity id to return.</summary>
    public long? FromActivity { get; set; }
    public DateTime? CreatedAfter { get; set; }
    public DateTime? CreatedBefore { get; set; }
    public string? ActivityType { get; set; }
    public ActivityOrder Order { get; set; }
    public int MaxResults { get; set; }
}

public interface IActivityQueryService
{
    Task<IEnumerable<Activity>> ListActivitiesAsync(ActivityQuery query);
}

/// <summary>Keeps activities from being truncated from the log: none from ActivityId on, none created from ActivityDate on.</summary>
public interface ITruncateRestriction
{
    long? ActivityId { get; }
    DateTime? ActivityDate { get; }
}
