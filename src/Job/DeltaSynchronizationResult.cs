using Dalnonix.Graph.Cms.Client.Responses;

namespace Dalnonix.Graph.Cms.Job;

/// <summary>
/// Represents results of <see cref="DeltaSynchronizationJob"/> processing.
/// </summary>
record struct DeltaSynchronizationResult(long LastProcessedId, Response[] Responses);
