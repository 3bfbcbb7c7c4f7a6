/*
 * Stands in for the host CMS: its activity log, kept in memory. The content and content-type
 * stores add an activity for each change; IActivityQueryService reads them back by id and time.
 */
using EPiServer.DataAbstraction.Activities;

namespace EPiServer.Hosting;

public sealed class ActivityLog : IActivityQueryService
{
    private readonly List<Activity> _activities = [];

    public void Add(Activity activity)
    {
        lock (_activities)
        {
            activity.ID = _activities.Count + 1;
            activity.Created = DateTime.UtcNow;
            _activities.Add(activity);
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
