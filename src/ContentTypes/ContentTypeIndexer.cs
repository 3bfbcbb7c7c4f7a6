/*
 * Publishes content type definitions to the index through the sync client, either all of them or a
 * named subset. Each entry point checks that indexing is enabled, maps the types, sends them with
 * the current smooth-rebuild flag and returns the client's response. Every outcome, whether
 * success, disabled, nothing to send, unmappable input, cancellation or error, ends in one helper.
 * That helper logs the outcome and, when a job context exists, closes the job's content type step
 * with a status and counts. Errors are returned as responses rather than thrown.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.Graph.Cms.Logging;
using Dalnonix.Graph.Cms.SmoothRebuild;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal sealed class ContentTypeIndexer : IContentTypeIndexer
{
    private readonly ILogger<ContentTypeIndexer> _logger;
    private readonly ISyncClient _client;
    private readonly ContentTypeMapper _contentTypeMapper;
    private readonly SmoothRebuildService _smoothRebuild;
    private readonly IGraphSynchronizationContextAccessor _synchronizationContextAccessor;
    private readonly ILoggingSender _loggingSender;
    private readonly IOptions<GraphCmsOptions> _options;

    public ContentTypeIndexer(
        ISyncClient client,
        ILoggingSender loggingSender,
        ContentTypeMapper contentTypeMapper,
        SmoothRebuildService smoothRebuild,
        IGraphSynchronizationContextAccessor synchronizationContextAccessor,
        IOptions<GraphCmsOptions> options,
        ILogger<ContentTypeIndexer> logger)
    {
        _logger = logger;
        _client = client;
        _contentTypeMapper = contentTypeMapper;
        _smoothRebuild = smoothRebuild;
        _synchronizationContextAccessor = synchronizationContextAccessor;
        _loggingSender = loggingSender;
        _options = options;
    }

    public async Task<Response> IndexFullAsync(
        CancellationToken cancellationToken = default)
    {
        _logger.StartSynchronization();
        try
        {
            // Checked inside the try so an options failure is also reported as a failed step.
            if (!_options.Value.IndexingEnabled)
            {
                return ContentTypeSynchronizationDisabled();
            }

            var contentTypes = _contentTypeMapper.MapAllToModel();

            // A null mapping result is reported as a failed step with a warning response and
            // nothing is sent.
            if (contentTypes is null)
            {
                return NoContentTypesToSynchronize();
            }

            // The smooth-rebuild flag is read just before sending and passed as is to the client.
            var response = await _client.SendFullContentTypesAsync(contentTypes, _smoothRebuild.GetCurrentState().IsActive, cancellationToken);

            ContentTypeSynchronizationFinished(contentTypes, response);
            return response;
        }
        catch (OperationCanceledException)
        {
            return ContentTypeSynchronizationCanceled();
        }
        catch (Exception e)
        {
            return ContentTypesSynchronizationFailed(e);
        }
    }

    public async Task<Response> UpdateAsync(
        IEnumerable<string> contentTypes,
        CancellationToken cancellationToken = default)
    {
        // Logs the requested names before any check, so even disabled or failed updates are
        // recorded.
        _logger.ContentTypesUpdate(contentTypes);

        try
        {
            if (!_options.Value.IndexingEnabled)
            {
                return ContentTypeSynchronizationDisabled();
            }

            var contentTypesToUpdate = _contentTypeMapper.MapToModel(contentTypes);

            // Null means the names could not be mapped; the step is closed as Completed with a
            // warning naming them.
            if (contentTypesToUpdate is null)
            {
                return FailedToConvertContentTypes(contentTypes);
            }

            var response = await _client.SendPartialContentTypesAsync(
                    contentTypesToUpdate,
                    _smoothRebuild.GetCurrentState().IsActive,
                    cancellationToken);

            ContentTypeSynchronizationFinished(contentTypesToUpdate, response);
            return response;
        }
        catch (OperationCanceledException)
        {
            return ContentTypeSynchronizationCanceled();
        }
        catch (Exception e)
        {
            return ContentTypesSynchronizationFailed(e);
        }
    }

    private void ContentTypeSynchronizationFinished(ContentTypesModel contentTypes, Response response)
    {
        _logger.FinishedSynchronization();

        // Only an Error result fails the step; Warning and other results count as Completed.
        var status = response.Result == Result.Error ?
            GraphSynchronizationStepStatus.Failed :
            GraphSynchronizationStepStatus.Completed;

        // No job context means the outcome is only logged and returned.
        _synchronizationContextAccessor.JobContext()?
            .FinishContentTypeStep(
                status,
                response,
                contentTypes.ContentTypes?.Count ?? 0,
                contentTypes.Languages?.Count() ?? 0
            );
    }

    private Response ContentTypeSynchronizationDisabled()
    {
        _logger.SynchronizationIsDisabled();
        var response = new Response
        {
            Result = Result.Error,
            Error = new ResponseError
            {
                Message = "Content type synchronization is disabled.",
                Status = StatusCodes.Status405MethodNotAllowed
            }
        };

        // Outcome helpers below always report zero types and zero languages.
        _synchronizationContextAccessor.JobContext()?
            .FinishContentTypeStep(GraphSynchronizationStepStatus.Failed, response, 0, 0);
        return response;
    }

    private Response ContentTypeSynchronizationCanceled()
    {
        _logger.CanceledSynchronization();
        var response = new Response
        {
            Result = Result.Warning,
            WarningMessage = "Content type synchronization was canceled."
        };

        // Cancellation closes the step as Canceled with a warning response instead of an error.
        _synchronizationContextAccessor.JobContext()?
            .FinishContentTypeStep(GraphSynchronizationStepStatus.Canceled, response, 0, 0);
        return response;
    }

    private Response NoContentTypesToSynchronize()
    {
        _logger.NoContentTypesToSynchronize();
        var response = new Response
        {
            Result = Result.Warning,
            WarningMessage = "No content types to synchronize."
        };

        _synchronizationContextAccessor.JobContext()?
            .FinishContentTypeStep(GraphSynchronizationStepStatus.Failed, response, 0, 0);
        return response;
    }

    private Response FailedToConvertContentTypes(IEnumerable<string> contentTypes)
    {
        _logger.FailedToConvertContentTypes(contentTypes);

        var response = new Response
        {
            Result = Result.Warning,
            WarningMessage = $"Content type(s) '{string.Join(',', contentTypes)}' were not synchronized."
        };

        _synchronizationContextAccessor.JobContext()?
            .FinishContentTypeStep(GraphSynchronizationStepStatus.Completed, response, 0, 0);
        return response;
    }

    private Response ContentTypesSynchronizationFailed(Exception exception)
    {
        _logger.SynchronizationError(exception);
        // Only the exception message goes into the response; the stack trace is sent separately
        // below.
        var message = $"An error occured during content type synchronization. Exception: {exception.Message}";
        // Also forwards the error with its stack trace through the logging sender, in addition to
        // the local log.
        _loggingSender.Send(MessageType.ContentType, message, exception.StackTrace, MessageLevel.Error);
        var response = new Response
        {
            Result = Result.Error,
            Error = new ResponseError
            {
                Message = message,
            }
        };

        _synchronizationContextAccessor.JobContext()?
            .FinishContentTypeStep(GraphSynchronizationStepStatus.Failed, response, 0, 0);
        return response;
    }
}
