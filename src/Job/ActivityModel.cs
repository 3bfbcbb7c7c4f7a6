/*
 * Holds content activity waiting to be synchronised: deleted and modified content entries,
 * modified content type names, a flag for a deleted content type, and a last-processed activity
 * ID.
 */
using System.Globalization;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Job;

internal class ActivityModel
{
	public List<DeletedContentActivityModel> DeletedContent { get; set; } = [];
	public List<ModifiedContentActivityModel> ModifiedContent { get; set; } = [];
	public List<string> ModifiedContentTypes { get; set; } = [];
	public bool ContentTypeDeleted { get; set; }
	public long LastProcessedActivityId { get; set; }
}

/// <summary>
/// Only activityId and contentGuid are required; every other argument defaults to null, and each
/// one is copied into a settable property.
/// </summary>
internal class DeletedContentActivityModel(long activityId, Guid contentGuid, int? workId = null, CultureInfo? language = null, PublicVersionStatus? versionStatus = null, bool? hardDeleted = null, string? variation = null)
{
	public long ActivityId { get; set; } = activityId;
	public Guid ContentGuid { get; set; } = contentGuid;
	public int? WorkId { get; set; } = workId;
	public CultureInfo? Language { get; set; } = language;
	public PublicVersionStatus? VersionStatus { get; set; } = versionStatus;
	public bool? HardDeleted { get; set; } = hardDeleted;
	public string? Variation { get; set; } = variation;
}
