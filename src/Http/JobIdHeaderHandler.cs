/*
 * Message handler that stamps each outgoing HTTP request with the id of the running graph
 * synchronization job, in the og-job-id header. When there is no indexing job context or its
 * job id is empty, the request passes through unchanged.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;

namespace Dalnonix.Graph.Cms.Http
{
    internal sealed class JobIdHeaderHandler : DelegatingHandler
    {
        private readonly IGraphSynchronizationContextAccessor _contextAccessor;

        public JobIdHeaderHandler(IGraphSynchronizationContextAccessor contextAccessor)
        {
            _contextAccessor = contextAccessor;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The id is read per request, so each request carries whichever job is current when it
            // is sent. Only an indexing job's context carries a job id.
            var jobId = _contextAccessor.JobContext()?.IndexingJobId;
            if (!string.IsNullOrEmpty(jobId))
            {
                request.Headers.Add("og-job-id", jobId);
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
