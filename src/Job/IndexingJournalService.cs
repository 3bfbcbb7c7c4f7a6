/*
 * Reports the journal IDs sent during a synchronization to the indexing service, optionally polls
 * the indexing job until it finishes, and then reads every journal concurrently to tally the
 * outcome of each item. WaitForProcessingAsync drives the flow: SendIndexingJobResultAsync
 * registers the IDs, GetIndexingStatusAsync polls, and LoadJournalsAsync streams results built by
 * LoadJournalAsync and Classify. The shared state is the GraphIndexingJobSynchronizationContext.
 * Its CollectingContentJournalsStep.Registration flag stays Failed while a registration is
 * unconfirmed, which lets HandleErrorsAsync resend the IDs later. Every exit path of
 * WaitForProcessingAsync calls FinishJournalStep exactly once.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;
using Dalnonix.Graph.Cms.Logging;

namespace Dalnonix.Graph.Cms.Job;

/// <summary>
/// Registers the journals sent during a synchronization with the indexing service and reads their results
/// </summary>
internal sealed class IndexingJournalService
{
    private readonly ISyncClient _client;
    private readonly GraphCmsOptions _options;
    private readonly ILoggingSender _loggingSender;
    private readonly ILogger<IndexingJournalService> _logger;

    /// <summary>
    /// Bounds two separate counters in GetIndexingStatusAsync. The outer loop runs retry 0 through
    /// 20, so it allows 21 passes. Error responses are allowed 20 retries, so the 21st error
    /// response ends polling.
    /// </summary>
    internal const int NumberOfRetries = 20;

    public IndexingJournalService(ISyncClient client, IOptions<GraphCmsOptions> options, ILoggingSender loggingSender, ILogger<IndexingJournalService> logger)
    {
        _client = client;
        _options = options.Value;
        _loggingSender = loggingSender;
        _logger = logger;
    }

    public async Task<Response> WaitForProcessingAsync(GraphIndexingJobSynchronizationContext context, CancellationToken cancellationToken)
    {
        var journalIds = context.GetSentJournalIds();

        // Send all Ids of item sent for processing. This will mark them as seen in the indexing service
        var result = await SendIndexingJobResultAsync(context, journalIds);

        // Value is 0 only when there were no journal IDs, because a successful push returns the
        // number of IDs sent. This check must run before the failure check so an empty run counts
        // as Completed.
        if (result is { Result: Result.Ok, Value: 0 })
        {
            // nothing indexed - no journal ids to observe
            context.FinishJournalStep(GraphSynchronizationStepStatus.Completed);
            return result;
        }

        if (result.Result != Result.Ok)
        {
            // failed to communicate with the Indexing Service
            context.FinishJournalStep(GraphSynchronizationStepStatus.Failed, result);
            return result;
        }

        if (!_options.SyncJobSettings.WaitUntilFinalResult)
        {
            // do not wait until all journals are processed
            context.FinishJournalStep(GraphSynchronizationStepStatus.Completed);
            return result;
        }

        // Wait until indexing is finished; but read contents of the indexing journals already available
        var indexingJobResponse = await GetIndexingStatusAsync(context, cancellationToken);

        // A null Value comes only from the NotFound path, because the other error paths attach a
        // status model. That model, possibly with Status Unknown, is passed on so the step records
        // it.
        if (indexingJobResponse.Result == Result.Error || indexingJobResponse.Value == null)
        {
            // failed to communicate with the Indexing Service or the status is unknown
            context.FinishJournalStep(GraphSynchronizationStepStatus.Failed, indexingJobResponse, indexingJobResponse.Value);
            return indexingJobResponse;
        }

        var indexingJobStatusModel = indexingJobResponse.Value;

        // Refresh progress on Collecting journal step
        context.UpdateJournalStatus(indexingJobStatusModel);
        // The count passed here can exceed the number of journals added below, because journals
        // that fail to load are dropped rather than yielded.
        context.StartReadingJournals(journalIds.Count);

        await foreach (var journal in LoadJournalsAsync(journalIds, cancellationToken))
        {
            context.AddJournal(journal);
        }

        // Even when the job reports Done, the step is Failed if any journal is listed as failing.
        var journalStatus = indexingJobStatusModel is { Status: IndexingJobStatus.Error } || indexingJobStatusModel.FailingJournals.Any()
            ? GraphSynchronizationStepStatus.Failed
            : GraphSynchronizationStepStatus.Completed;

        context.FinishJournalStep(journalStatus, jobStatusModel: indexingJobStatusModel);
        return indexingJobResponse;
    }

    /// <summary>
    /// Resends the IDs only when the Registration flag is still Failed. That happens when an
    /// earlier push returned an error or threw before the flag was reset.
    /// </summary>
    public async Task HandleErrorsAsync(GraphIndexingJobSynchronizationContext? context)
    {
        if (context is null)
        {
            return;
        }

        if (context.CollectingContentJournalsStep is not { Registration: JobResultRegistration.Failed })
        {
            // No step, or no pending registration
            return;
        }

        var journalIds = context.GetSentJournalIds();
        await SendIndexingJobResultAsync(context, journalIds);
    }

    private async Task<ValueResponse<int>> SendIndexingJobResultAsync(GraphIndexingJobSynchronizationContext context, IReadOnlyList<string> journalIds)
    {
        // One item per ID in the given order; duplicate IDs are not removed.
        var details = journalIds.Select(journalId => new IndexingJobResultItem { JournalId = journalId }).ToList();

        if (details.Count == 0)
        {
            // nothing indexed - no journal ids to observe
            return new ValueResponse<int>
            {
                Result = Result.Ok,
                Value = 0
            };
        }

        _logger.StartSendingItemStatuses(context.IndexingJobId);

        // Save that we are sending non-persisted ids, to be sure in case of a failed request
        var collectingContentJournalsStep = context.CollectingContentJournalsStep;
        // Sets Failed before the request so that a thrown exception or a failed response leaves
        // the step marked for HandleErrorsAsync to retry.
        if (collectingContentJournalsStep is not null)
        {
            collectingContentJournalsStep.Registration = JobResultRegistration.Failed;
        }

        // The push uses CancellationToken.None, so it is not aborted by cancellation of the job
        // token.
        var response = await _client.PushIndexingJobResult(new IndexingJobResultModel
        {
            Id = context.IndexingJobId,
            Details = details
        }, CancellationToken.None);

        if (response is { Result: Result.Ok })
        {
            if (collectingContentJournalsStep is not null)
            {
                // Successfully registered - report this
                collectingContentJournalsStep.Registration = JobResultRegistration.Registered;
            }

            return new ValueResponse<int>
            {
                Result = Result.Ok,
                Value = details.Count
            };
        }

        // Produces text such as "j1, j2, j3". It goes, together with the serialized response, to
        // the local log, to the logging sender and into the returned error message.
        var idDump = string.Join(", ", details.Select(d => d.JournalId));
        var content = JsonSerializer.Serialize(response);
        _logger.FailedSendingItemStatus(context.IndexingJobId, idDump, content);
        _loggingSender.Send(MessageType.Content, $"Failed sending item status for processing. Job ID: {context.IndexingJobId}. Journals: {idDump}.", content, MessageLevel.Error);

        return new ValueResponse<int>
        {
            Result = Result.Error,
            Error = new ResponseError { Message = $"Failed sending item status for processing. Job ID: {context.IndexingJobId}. Journals: {idDump}. {content}" }
        };
    }

    private async Task<ValueResponse<IndexingJobStatusModel>> GetIndexingStatusAsync(GraphIndexingJobSynchronizationContext context, CancellationToken cancellationToken)
    {
        // intervalCheck is the pause between polls of an unfinished job. sleepOnFailure is the
        // pause after an exception.
        var intervalCheck = _options.SyncJobSettings.CheckStatusInterval;
        var sleepOnFailure = _options.SyncJobSettings.CheckStatusSleepOnFailure;

        var lastErrorMessage = string.Empty;
        var resultErrorRetry = 0;

        // The outer loop repeats only when an exception escapes the inner polling loop. The inner
        // loop otherwise ends by returning or by cancellation.
        for (var retry = 0; retry <= NumberOfRetries; retry++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // keep polling until job is done
                while (!cancellationToken.IsCancellationRequested)
                {
                    var result = await _client.GetIndexingJobStatusAsync(context.IndexingJobId, cancellationToken);
                    // An unfinished status refreshes the progress on the context and then waits
                    // intervalCheck before the next poll.
                    if (result is { Result: Result.Ok, Value: not null })
                    {
                        // returned status
                        var status = result.Value.Status;

                        if (status is IndexingJobStatus.Done or IndexingJobStatus.Success or IndexingJobStatus.Error)
                        {
                            // job is done
                            if (result.Value.FailingJournals.Any())
                            {
                                _logger.FailingJournals(result.Value.FailingJournals, result.Value.TotalJournalIds, result.Value.SucceededJournalIds, result.Value.FailedJournalIds, result.Value.QueuedJournalIds);
                            }

                            return new ValueResponse<IndexingJobStatusModel>
                            {
                                Result = Result.Ok,
                                Value = result.Value
                            };
                        }

                        // Update object
                        context.UpdateJournalStatus(result.Value);
                    }
                    else
                    {
                        lastErrorMessage = result.Error?.Message;
                        _logger.GetStatusFailed(context.IndexingJobId, lastErrorMessage ?? string.Empty);

                        // NotFound returns at once without retrying and without a Value. That is
                        // why WaitForProcessingAsync also checks for a null Value.
                        if (result.Error?.Status == (int)HttpStatusCode.NotFound)
                        {
                            return new ValueResponse<IndexingJobStatusModel>
                            {
                                Result = Result.Error,
                                Error = new ResponseError
                                {
                                    Message = $"Failed to get the current status for indexing job ID {context.IndexingJobId}."
                                }
                            };
                        }

                        // resultErrorRetry is never reset after a successful poll, so error
                        // responses accumulate across the whole wait. For example, 10 errors early
                        // and 11 later end polling.
                        if (resultErrorRetry >= NumberOfRetries)
                        {
                            // Exceeded number of retries, fail the job
                            return new ValueResponse<IndexingJobStatusModel>
                            {
                                Result = result.Result,
                                Error = new ResponseError
                                {
                                    Message = lastErrorMessage ?? string.Empty
                                },
                                Value = result.Value ?? new IndexingJobStatusModel { Error = lastErrorMessage }
                            };
                        }

                        // try a few times before giving up
                        resultErrorRetry++;
                    }

                    await Task.Delay(intervalCheck, cancellationToken);
                }
            }
            catch (Exception e)
            {
                // The message and stack trace are kept as the final error text in case the retries
                // run out.
                lastErrorMessage = e.Message + e.StackTrace;
                _logger.GetStatusFailed(context.IndexingJobId, retry + 1, NumberOfRetries);
                await Task.Delay(sleepOnFailure, cancellationToken);
            }
        }

        // Reached after cancellation or after 21 passes that ended in exceptions; the Unknown
        // status marks the outcome as undetermined.
        return new ValueResponse<IndexingJobStatusModel>
        {
            Result = Result.Error,
            Error = new ResponseError { Message = lastErrorMessage ?? string.Empty },
            Value = new IndexingJobStatusModel { Status = IndexingJobStatus.Unknown, Error = lastErrorMessage }
        };
    }

    internal async IAsyncEnumerable<CollectingContentJournalsStepModel> LoadJournalsAsync(IReadOnlyList<string> journalIds, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (journalIds.Count == 0)
        {
            yield break;
        }

        // The value is at least 1 even if the setting is 0 or negative. It is both the parallelism
        // limit and the channel capacity, so workers wait in WriteAsync when the reader falls
        // behind.
        var concurrency = Math.Max(1, _options.BatchMaxConcurrency);
        // Many parallel loaders write to the channel, but only the loop below reads from it.
        var channel = Channel.CreateBounded<CollectingContentJournalsStepModel>(new BoundedChannelOptions(concurrency)
        {
            SingleReader = true,
            SingleWriter = false,
        });

        // Tied to the enumerator's lifetime: the finally block below cancels this source so the
        // producer never writes to a completed channel writer (callers backing off break out of
        // the await-foreach without draining, which disposes the enumerator).
        using var loadingCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Starts loading immediately. Results are consumed as they arrive, not after all journals
        // are loaded.
        var producer = ProduceCustomJournalsAsync(loadingCancellation.Token);

        async Task ProduceCustomJournalsAsync(CancellationToken loadingToken)
        {
            try
            {
                await Parallel.ForEachAsync(journalIds, new ParallelOptions { MaxDegreeOfParallelism = concurrency, CancellationToken = loadingToken }, async (journalId, token) =>
                {
                    var step = await LoadJournalAsync(journalId, token);
                    // A null step means the journal could not be loaded or read; it was already
                    // logged and is left out of the output.
                    if (step is not null)
                    {
                        await channel.Writer.WriteAsync(step, token);
                    }
                });
            }
            catch (OperationCanceledException) when (loadingToken.IsCancellationRequested)
            {
                // enumerator abandoned (e.g. caller backed off) – stop quietly
            }
            finally
            {
                // Completing the writer is what ends the ReadAllAsync loop, whether the producer
                // succeeded, failed or was cancelled.
                channel.Writer.TryComplete(); // always close the channel
            }
        }

        try
        {
            // Journals are yielded in the order they finish loading, not in the order of
            // journalIds.
            await foreach (var step in channel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return step;
            }
        }
        finally
        {
            // Stops any in-flight loads when the caller stops enumerating early. After a normal
            // finish the producer is already done and the cancellation has no effect.
            await loadingCancellation.CancelAsync();

            // Surface any error raised in the producer (including from background tasks)
            await producer;
        }

        // The producer stops quietly on cancellation and completes the channel, so the loop can
        // end normally. This line makes sure the caller still observes the cancellation.
        cancellationToken.ThrowIfCancellationRequested();
    }

    private async Task<CollectingContentJournalsStepModel?> LoadJournalAsync(string journalId, CancellationToken cancellationToken)
    {
        try
        {
            // Retrieve journal from Indexing Service
            var journalResult = await _client.GetJournalDataAsync(journalId, cancellationToken);

            // A non-Ok response or a missing value is logged, and null is returned so the journal
            // is skipped.
            if (journalResult is not { Result: Result.Ok, Value: not null })
            {
                _logger.FailedLoadingJournal(journalId, journalResult.Error?.Message ?? string.Empty);
                return null;
            }

            return Classify(journalId, journalResult.Value);
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any exception other than cancellation of this token is logged, and the journal is
            // skipped. Cancellation of the token propagates so Parallel.ForEachAsync stops.
            _logger.FailedReadingJournal(e, journalId);
            return null;
        }
    }

    private CollectingContentJournalsStepModel Classify(string journalId, IndexingJournalModel journal)
    {
        // Each enum value indexes one slot of the array. This relies on the JournalItemOutcome
        // values running contiguously from zero.
        var counts = new int[Enum.GetValues<JournalItemOutcome>().Length];

        // A null Items list is treated as empty, which yields a step with all counts at zero. Null
        // entries inside the list count as Unknown.
        foreach (var item in journal.Items ?? [])
        {
            if (item is null)
            {
                counts[(int)JournalItemOutcome.Unknown]++;
            }
            else
            {
                counts[(int)JournalItemClassifier.Classify(item)]++;
            }
        }

        // Tombstones have no field of their own in the result and are folded into Removed. For
        // example, 3 Removed items and 2 Tombstone items give Removed = 5, and the 2 tombstones
        // are logged.
        var tombstones = counts[(int)JournalItemOutcome.TombstoneCreated];
        if (tombstones > 0)
        {
            _logger.TombstonesCreated(tombstones, journalId);
        }

        return new CollectingContentJournalsStepModel(journalId)
        {
            Indexed = counts[(int)JournalItemOutcome.Indexed],
            Unchanged = counts[(int)JournalItemOutcome.Unchanged],
            Removed = counts[(int)JournalItemOutcome.Removed] + tombstones,
            Failed = counts[(int)JournalItemOutcome.Failed],
            Unknown = counts[(int)JournalItemOutcome.Unknown]
        };
    }

}
