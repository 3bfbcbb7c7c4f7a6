/*
 * Describes one changed-content activity and how far its versions and references are synchronized.
 */
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Job;

internal record ModifiedContentActivityModel(
    long ActivityId,
    ContentReference ContentLink,
    Guid ContentGuid,
    bool IncludeAllVersions,
    bool IncludeReferencedContent);
