/*
 * The client of the graph service's indexing API, over the named HTTP clients
 * "Dalnonix.Graph.Cms.Client." + ClientType. StreamAsync writes each operation as NDJSON lines
 * (its action line, then the document or the paths) into pooled streams and sends them in batches
 * that stay within RequestMaxSize, yielding one response per batch with its journal id. A document
 * that alone passes the limit is not sent: it gets a 413 response and its size is recorded. Every
 * call answers with a Response: a failed request becomes a ResponseError, read from the
 * ProblemDetailsModel the service returns or from the caught exception, instead of an exception.
 * Slot-aware calls address the new slot with version=new.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.IO;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Content;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Json;
using Dalnonix.Graph.Core;
using Dalnonix.Graph.Core.Serializer;

namespace Dalnonix.Graph.Cms.Client;

/// <summary>
/// Every public method returns a Response rather than throwing; only the caller's own cancellation
/// escapes.
/// </summary>
internal sealed class SyncClient : ISyncClient
{
    /// <summary>
    /// Every request path starts with this relative path.
    /// </summary>
    private const string ContentPath = "api/content/v2/";
    /// <summary>
    /// Starts the query string, so Slot's "&amp;version=new" always follows it.
    /// </summary>
    private const string Source = "?id=";
    /// <summary>
    /// Web defaults read camelCase and ignore case; used only for reading responses and problem
    /// details.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Static, so every instance shares one pool of buffers.
    /// </summary>
    public static RecyclableMemoryStreamManager StreamManager { get; } = new();

    private readonly IHttpClientFactory _clientFactory;
    private readonly IContentSizeTracker _sizeTracker;
    private readonly IOptionsMonitor<GraphCmsOptions> _options;
    private readonly ILogger<SyncClient> _logger;

    public SyncClient(
        IHttpClientFactory clientFactory,
        IGraphSerializerOptionsFactory serializerOptionsFactory,
        IndexedContentPropertiesConverter propertiesConverter,
        IContentSizeTracker sizeTracker,
        IOptionsMonitor<GraphCmsOptions> options,
        ILogger<SyncClient> logger)
    {
        _clientFactory = clientFactory;
        _sizeTracker = sizeTracker;
        _options = options;
        _logger = logger;

        // Copies the factory's options before adding the converter, so the shared options stay
        // unchanged; MakeReadOnly then freezes the copy.
        var serializerOptions = new JsonSerializerOptions(serializerOptionsFactory.GetOptions());
        serializerOptions.Converters.Add(propertiesConverter);
        serializerOptions.MakeReadOnly();
        SerializerOptions = serializerOptions;

        // Handlers are added to the static manager's event, so each instance logs the pool's
        // discarded buffers.
        StreamManager.BufferDiscarded += (_, e) => _logger.BufferDiscarded(e.BufferType, e.Reason);
    }

    public JsonSerializerOptions SerializerOptions { get; }

    public async Task<ValueResponse<Response>> SendAsync(StreamIndexOperation operation, CancellationToken cancellationToken = default)
    {
        // A null id becomes the empty string in logs and messages.
        var id = operation.Id?.ToString() ?? string.Empty;
        _logger.StartSendingAndSerializing(id);
        var watch = Stopwatch.StartNew();
        // This 400 answer is what is returned when StreamAsync yields nothing, as for an
        // unsupported or invalid operation that it skips.
        ValueResponse<Response> result = new()
        {
            SentItemsCount = 1,
            Error = new ResponseError { Status = StatusCodes.Status400BadRequest, Message = $"Invalid operation {id}." }
        };

        // One operation gives one line, so at most one response is yielded; the last one seen is
        // kept.
        await foreach (var response in StreamAsync(new[] { operation }.ToAsyncEnumerable(), cancellationToken))
        {
            result = new() { Result = response.Result, SentItemsCount = 1, Error = response.Error, Value = response };
        }

        // A send slower than one second is logged at Information, otherwise at Debug.
        _logger.SendingAndSerializingComplete(watch.ElapsedMilliseconds > 1000 ? LogLevel.Information : LogLevel.Debug, id, watch.ElapsedMilliseconds);
        return result;
    }

    public async IAsyncEnumerable<ValueResponse<StreamResponse?>> StreamAsync(IAsyncEnumerable<StreamOperation> operations, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Read once per call, so a changed limit applies to the next stream.
        var maxSize = _options.CurrentValue.RequestMaxSize;
        RecyclableMemoryStream? batch = null;
        // Ids of the lines in the current batch; SendBatchAsync clears the list after each send,
        // so it is reused.
        var ids = new List<string>();
        try
        {
            await foreach (var operation in operations.WithCancellation(cancellationToken))
            {
                var id = operation switch
                {
                    StreamIndexOperation index => index.Id?.ToString(),
                    StreamDeleteOperation delete => delete.Id?.ToString(),
                    StreamDeleteByPathOperation paths => paths.Paths?.ToString(),
                    _ => null
                } ?? string.Empty;

                // Unknown operation types are logged and skipped without any response.
                if (operation is not (StreamIndexOperation or StreamDeleteOperation or StreamDeleteByPathOperation))
                {
                    _logger.UnsupportedOperation(operation.GetType());
                    continue;
                }

                if (!operation.IsValid())
                {
                    _logger.InvalidOperation(id);
                    continue;
                }

                // Each operation is first written into its own line stream, so a failure leaves
                // the batch untouched; the line is returned to the pool at the end of the
                // iteration.
                using var line = StreamManager.GetStream(nameof(SyncClient));
                var failure = Serialize(operation, id, line);
                if (failure is not null)
                {
                    // A failed item gets its own response and the stream goes on with the next
                    // operation.
                    yield return failure;
                    continue;
                }

                // A batch is sent before the line that would take it past the limit.
                if (batch is not null && batch.Length + line.Length > maxSize)
                {
                    // Example: with a limit of 100, a 70-byte batch and a 40-byte line make 110,
                    // so the 70 bytes are sent and the line starts a new batch; a line alone over
                    // the limit still goes into an empty batch.
                    yield return await SendBatchAsync(batch, ids, cancellationToken);
                    // The request now owns the stream, so the reference is dropped rather than
                    // disposed.
                    batch = null;
                }

                batch ??= StreamManager.GetStream(nameof(StreamAsync));
                line.WriteTo(batch);
                ids.Add(id);
            }

            // Sends the last, partly filled batch.
            if (batch is not null)
            {
                yield return await SendBatchAsync(batch, ids, cancellationToken);
                batch = null;
            }
        }
        finally
        {
            // Disposes only a batch that was never handed to a request, as when enumeration stops
            // early or throws.
            batch?.Dispose();
        }
    }

    /// <summary>
    /// Writes the operation's lines; returns null on success, else the response for the item.
    /// </summary>
    private ValueResponse<StreamResponse?>? Serialize(StreamOperation operation, string id, RecyclableMemoryStream line)
    {
        _logger.StartSerializing(id);
        var watch = Stopwatch.StartNew();
        // Only index operations whose source is IndexedContent have their size recorded.
        var document = (operation as StreamIndexOperation)?.Source as IndexedContent;
        try
        {
            // Disposing the writer returns any array it still rents.
            using var buffer = new BlockOnlyBufferWriter(line, StreamManager.Settings.BlockSize);
            using var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = SerializerOptions.Encoder });
            // The operation itself is the action line, written before any body.
            WriteLine(writer, line, operation);
            // Taken after the action line, so the recorded size covers the body line; with a
            // 40-byte action line and 540 bytes in all, 500 is recorded.
            var start = line.Length;
            // A delete by id has no body, so only its action line is written.
            var body = operation switch
            {
                StreamIndexOperation index => index.Source,
                StreamDeleteByPathOperation paths => paths.Paths,
                _ => null
            };
            if (body is not null)
            {
                WriteLine(writer, line, body);
            }

            if (document is not null)
            {
                _sizeTracker.RecordSize(document.ContentReference, document.ContentGuid, line.Length - start, document.Metadata.Locale);
            }

            return null;
        }
        catch (ContentExceedsRequestSizeException ex)
        {
            // The bytes written before the limit are recorded as the size, and the item is
            // answered with 413 and counted as one sent item.
            _logger.ContentTooLarge(id, ex.PropertyName, ex.BytesWritten, ex.MaxSize);
            if (document is not null)
            {
                _sizeTracker.RecordSize(document.ContentReference, document.ContentGuid, ex.BytesWritten, document.Metadata.Locale);
            }

            return Failed<StreamResponse?>(413, ex.Message, 1);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.SerializingDocumentFailed(ex, id);
            return Failed<StreamResponse?>(400, ex.Message, 1);
        }
        finally
        {
            _logger.SerializingComplete(watch.ElapsedMilliseconds > 1000 ? LogLevel.Information : LogLevel.Debug, id, watch.ElapsedMilliseconds);
        }
    }

    private void WriteLine(Utf8JsonWriter writer, RecyclableMemoryStream line, object value)
    {
        // Reset starts the writer's byte count anew, so the size limit applies to each document.
        writer.Reset();
        // The runtime type is used so members of derived types are written too.
        JsonSerializer.Serialize(writer, value, value.GetType(), SerializerOptions);
        // Flush moves the writer's buffered bytes into the line before the newline, which is
        // written to the stream directly; without it the newline could come before the end of the
        // JSON.
        writer.Flush();
        line.WriteByte((byte)'\n');
    }

    private async Task<ValueResponse<StreamResponse?>> SendBatchAsync(RecyclableMemoryStream batch, List<string> ids, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        // Taken before sending, for the log.
        var size = batch.Length;
        // Rewound so the request body is read from the start.
        batch.Position = 0;
        var content = new StreamContent(batch);
        content.Headers.ContentType = new("application/x-ndjson");

        // The request owns the batch from here and disposes it.
        var response = await SendAsync<StreamResponse?>(ClientType.Default, HttpMethod.Post, ContentPath + "data" + Source + "default", content, cancellationToken);
        // Counts every item in the batch, also on failure, where Failed had set 0.
        response.SentItemsCount = ids.Count;
        _logger.SentBatch(ids.Count, size, watch.ElapsedMilliseconds);
        if (response.Result == Result.Ok)
        {
            ids.ForEach(_logger.SuccessfullyIndexed);
        }

        ids.Clear();
        return response;
    }

    /// <summary>
    /// Full and partial type updates differ only in method, PUT and POST; both use the
    /// extended-timeout client.
    /// </summary>
    public Task<Response> SendFullContentTypesAsync(ContentTypesModel contentTypes, bool useNewSlot, CancellationToken cancellationToken = default) =>
        SendAsync(ClientType.ExtendedTimeout, HttpMethod.Put, TypesPath("default", useNewSlot), JsonContent.Create(contentTypes, options: SerializerOptions), cancellationToken);

    public Task<Response> SendPartialContentTypesAsync(ContentTypesModel contentTypes, bool useNewSlot, CancellationToken cancellationToken = default) =>
        SendAsync(ClientType.ExtendedTimeout, HttpMethod.Post, TypesPath("default", useNewSlot), JsonContent.Create(contentTypes, options: SerializerOptions), cancellationToken);

    public Task<Response> UpdateContentLanguagesAsync(IEnumerable<string> contentLanguages, bool useNewSlot, CancellationToken cancellationToken = default) =>
        SendAsync(ClientType.Default, HttpMethod.Put, ContentPath + "languages" + Source + "default" + Slot(useNewSlot), JsonContent.Create(contentLanguages), cancellationToken);

    /// <summary>
    /// The language is escaped, since it is part of the path.
    /// </summary>
    public Task<Response> CloseIndexByLanguageAsync(string language, bool useNewSlot, CancellationToken cancellationToken = default) =>
        SendAsync(ClientType.Default, HttpMethod.Delete, ContentPath + "languages/" + Uri.EscapeDataString(language) + Source + "default" + Slot(useNewSlot), null, cancellationToken);

    public Task<Response> PurgeContentTypesAsync(string source = "default", bool useNewSlot = false, CancellationToken cancellationToken = default) =>
        SendAsync(ClientType.ExtendedTimeout, HttpMethod.Delete, TypesPath(source, useNewSlot), null, cancellationToken);

    /// <summary>
    /// Unlike the other purges, this path takes no slot.
    /// </summary>
    public Task<Response> PurgeDataAsync(string source = "default", CancellationToken cancellationToken = default) =>
        SendAsync(ClientType.ExtendedTimeout, HttpMethod.Delete, ContentPath + "data" + Source + Uri.EscapeDataString(source), null, cancellationToken);

    public Task<Response> PurgeContentTypesAndDataAsync(string source = "default", bool useNewSlot = false, CancellationToken cancellationToken = default) =>
        SendAsync(ClientType.ExtendedTimeout, HttpMethod.Delete, ContentPath + "sources" + Source + Uri.EscapeDataString(source) + Slot(useNewSlot), null, cancellationToken);

    /// <summary>
    /// A source the service doesn't know, or a failed request, gives the empty schema.
    /// </summary>
    public async Task<GraphSchemaModel> GetSchemaAsync(string source = "default", CancellationToken cancellationToken = default)
    {
        // A failure leaves Value null, so the empty schema is returned.
        var response = await SendAsync<SchemaResponse>(ClientType.Default, HttpMethod.Get, TypesPath(source, false), null, cancellationToken);
        if (response.Value is not { } schema)
        {
            return GraphSchemaModel.Empty;
        }

        return new GraphSchemaModel { ContentTypes = ToSets(schema.ContentTypes), PropertyTypes = ToSets(schema.PropertyTypes) };

        // Keys compare ordinally; each HashSet is only cast to IReadOnlySet, not copied.
        static Dictionary<string, IReadOnlySet<string>> ToSets(Dictionary<string, HashSet<string>>? types) =>
            (types ?? []).ToDictionary(x => x.Key, x => (IReadOnlySet<string>)x.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// True only for an Ok result; any failure, including an unknown source, gives false.
    /// </summary>
    public async Task<bool> CheckSourceExistsAsync(string source = "default", CancellationToken cancellationToken = default) =>
        (await SendAsync(ClientType.Default, HttpMethod.Get, TypesPath(source, false), null, cancellationToken)).Result == Result.Ok;

    /// <summary>
    /// The cache time is sent in whole seconds, truncated: 90.9 seconds become 90, and the default
    /// sends 0.
    /// </summary>
    public Task<ValueResponse<Extract>> ExtractAsync(Stream stream, TimeSpan cache = default, CancellationToken cancellationToken = default)
    {
        // The stream becomes the request body, so it is disposed along with the request.
        var content = new StreamContent(stream);
        content.Headers.ContentType = new("application/octet-stream");
        return SendAsync<Extract>(ClientType.Extract, HttpMethod.Post, $"{ContentPath}extract?cache={(long)cache.TotalSeconds}", content, cancellationToken);
    }

    public Task<ValueResponse<string>> GetRawJournalDataAsync(string journalId, CancellationToken cancellationToken = default) =>
        SendAsync<string>(ClientType.Default, HttpMethod.Get, JournalPath(journalId), null, cancellationToken);

    public async Task<ValueResponse<IndexingJournalModel>> GetJournalDataAsync(string journalId, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync<IndexingJournalModel>(ClientType.Default, HttpMethod.Get, JournalPath(journalId), null, cancellationToken);
        // JournalId is set only when a value was read.
        response.Value?.JournalId = journalId;
        return response;
    }

    public Task<ValueResponse<string>> PushIndexingJobResult(IndexingJobResultModel indexingJobResult, CancellationToken cancellationToken = default) =>
        SendAsync<string>(ClientType.Default, HttpMethod.Post, ContentPath + "jobs", JsonContent.Create(indexingJobResult, options: SerializerOptions), cancellationToken);

    public Task<ValueResponse<IndexingJobResultModel>> GetIndexingJobResult(Id indexingJobId, CancellationToken cancellationToken = default) =>
        SendAsync<IndexingJobResultModel>(ClientType.Default, HttpMethod.Get, ContentPath + "jobs/" + Uri.EscapeDataString(indexingJobId), null, cancellationToken);

    public Task<ValueResponse<IndexingJobStatusModel>> GetIndexingJobStatusAsync(Id indexingJobId, CancellationToken cancellationToken = default) =>
        SendAsync<IndexingJobStatusModel>(ClientType.Default, HttpMethod.Get, ContentPath + "jobs/" + Uri.EscapeDataString(indexingJobId) + "/status", null, cancellationToken);

    private static string TypesPath(string source, bool useNewSlot) => ContentPath + "types" + Source + Uri.EscapeDataString(source) + Slot(useNewSlot);

    /// <summary>
    /// Removes "stream/" wherever it occurs, so "stream/abc" is looked up as "abc".
    /// </summary>
    private static string JournalPath(string journalId) => ContentPath + "journal/" + Uri.EscapeDataString(journalId.Replace("stream/", string.Empty, StringComparison.Ordinal));

    private static string Slot(bool useNewSlot) => useNewSlot ? "&version=new" : string.Empty;

    /// <summary>
    /// Reads the body as text; callers see only the Response part.
    /// </summary>
    private async Task<Response> SendAsync(ClientType clientType, HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken) =>
        await SendAsync<string>(clientType, method, path, content, cancellationToken);

    /// <summary>
    /// Sends one request; a string value is the body's text, any other is read from its JSON.
    /// Only the caller's own cancellation is thrown.
    /// </summary>
    private async Task<ValueResponse<T>> SendAsync<T>(ClientType clientType, HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        try
        {
            // Disposing the request also disposes its content, and with it a batch or extract
            // stream.
            using var request = new HttpRequestMessage(method, path) { Content = content };
            // The client name ends with the client type, as in
            // "Dalnonix.Graph.Cms.Client.ExtendedTimeout".
            using var message = await _clientFactory.CreateClient("Dalnonix.Graph.Cms.Client." + clientType).SendAsync(request, cancellationToken);
            var response = new ValueResponse<T> { Result = message.ToGraphResult() };
            if (response.Result != Result.Ok)
            {
                // A failed status is not thrown; its body becomes the Error.
                response.Error = await ReadErrorAsync(message, cancellationToken);
                return response;
            }

            try
            {
                // A string type takes the body as text; any other type is read as JSON with the
                // web options.
                response.Value = typeof(T) == typeof(string)
                    ? (T)(object)await message.Content.ReadAsStringAsync(cancellationToken)
                    : await message.Content.ReadFromJsonAsync<T>(ReadOptions, cancellationToken);
            }
            catch (JsonException ex)
            {
                _logger.InvalidResponseContent(ex);
                // A body that is not valid JSON gives an error whose status is the response's own,
                // such as 200.
                return Failed<T>((int)message.StatusCode, ex.Message);
            }

            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Rethrown only when the caller's token asked for it.
            throw;
        }
        catch (TaskCanceledException ex)
        {
            _logger.ServiceTimeout(ex);
            return Failed<T>(408, ex.Message);
        }
        catch (HttpRequestException ex) when (GraphExceptionHandler.ReasonOf(ex) is { } reason)
        {
            _logger.ResiliencyRejected(ex, reason, (int?)ex.StatusCode ?? 0);
            return Failed<T>((int?)ex.StatusCode ?? 503, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            _logger.RequestException(ex);
            return Failed<T>((int?)ex.StatusCode ?? 503, ex.Message);
        }
        catch (Exception ex)
        {
            // Anything else becomes 500 with the exception's message.
            _logger.UnexpectedFailure(ex);
            return Failed<T>(500, ex.Message);
        }
    }

    private static async Task<ResponseError> ReadErrorAsync(HttpResponseMessage message, CancellationToken cancellationToken)
    {
        var text = await message.Content.ReadAsStringAsync(cancellationToken);
        ProblemDetailsModel? problem = null;
        try
        {
            // An empty or non-JSON body throws JsonException here, leaving problem null.
            problem = JsonSerializer.Deserialize<ProblemDetailsModel>(text, ReadOptions);
        }
        catch (JsonException)
        {
        }

        // Example: problem details with status 422 and a title give 422 and that title; a plain
        // "busy" body at 503 gives 503 and "busy"; an empty body gives the reason phrase.
        return new ResponseError
        {
            Status = problem?.Status ?? (int)message.StatusCode,
            Message = problem?.Detail ?? problem?.Title ?? (string.IsNullOrEmpty(text) ? message.ReasonPhrase ?? string.Empty : text)
        };
    }

    /// <summary>
    /// SentItemsCount is 0 unless the caller passes a count, as Serialize does with 1.
    /// </summary>
    private static ValueResponse<T> Failed<T>(int status, string message, int sentItemsCount = 0) => new()
    {
        Result = Result.Error,
        SentItemsCount = sentItemsCount,
        Error = new ResponseError { Status = status, Message = message }
    };

    /// <summary>
    /// Both maps may be missing in the response, and GetSchemaAsync treats a missing map as empty.
    /// </summary>
    private sealed record SchemaResponse(Dictionary<string, HashSet<string>>? ContentTypes, Dictionary<string, HashSet<string>>? PropertyTypes);
}
