/*
 * Records one batch's size and, once the API answers, the response that marks it finished.
 */
using Dalnonix.Graph.Cms.Client.Responses;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization;

internal sealed record ContentSynchronizationBatch(int Size)
{
    /// <summary>
    /// The API response of batch processing, the batch has completed if response is received.
    /// </summary>
    public Response? Response { get; set; }
}
