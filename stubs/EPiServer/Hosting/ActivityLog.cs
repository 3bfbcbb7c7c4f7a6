/*
 * Stands in for the host CMS: its activity log, kept in memory. The content and content-type
 * stores add an activity for each change; IActivityQueryService reads them back by id and time.
 * Truncating the log removes every activity that no registered ITruncateRestriction keeps.
 */
using EPiServer.DataAbstraction.Activities;

namespace EPiServer.Hosting;

public sealed class ActivityLog : IActivityQueryService
{
    private readonly List<Activity> _activities = [];
    private long _lastId;

    public void Add(Activity activity)
    {
        lock (_activities)
        {
            activity.ID = ++_lastId;
            activity.Created = DateTime.UtcNow;
            _activities.Add(activity);
        }
    }

    /// <summary>Keeps the activities from the smallest ActivityId and those created from the smallest ActivityDate of the restrictions on; removes the rest.</summary>
    public int Truncate(IEnumerable<ITruncateRestriction> restrictions)
    {
        var kept = restrictions.Select(r => (r.ActivityId, r.ActivityDate)).ToList();
        var fromId = kept.Min(r => r.ActivityId);
        var fromDate = kept.Min(r => r.ActivityDate);
        lock (_activities)
        {
            return _activities.RemoveAll(a => !(a.ID >= fromId) && !(a.Created >= fromDate));
        }
    }

    public Task<IEnumerable<Activity>> ListActivitiesAsync(ActivityQuery query)
    {
        lock (_activities)
        {
            var found = _activities.Where(a => (query.FromActivity is not { } from || a.ID >= from)
                && (query.CreatedAfter is not { } after || a.Created > after)
                && (query.CreatedBefore is not { } before || a.Created < before)
                && (query.ActivityType is null || a.ActivityType == query.ActivityType));
            if (query.Order == ActivityOrder.ActivityIdDesc) found = found.Reverse();
            if (query.MaxResults > 0) found = found.Take(query.MaxResults);
            return Task.FromResult<IEnumerable<Activity>>(found.ToList());
        }
    }
}
