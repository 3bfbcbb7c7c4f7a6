/*
 * Client contract for the index: it streams operations, sends or purges content-type schemas and
 * data, reads schemas and extracts text. It also pushes or reads indexing job results, journals
 * and status. Most calls default source to "default", and schema calls take useNewSlot.
 */
using System.Text.Json;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;

namespace Dalnonix.Graph.Cms.Client;

/// <summary>
/// Members are 0, 1 and 2 in order, so an unset ClientType is Default.
/// </summary>
internal enum ClientType
{
    Default,
    ExtendedTimeout,
    Extract
}

internal interface ISyncClient
{
    /// <summary>
    /// Exposes the client's JSON options; reusing them gives the same JSON the client writes.
    /// </summary>
    JsonSerializerOptions SerializerOptions { get; }

    Task<ValueResponse<Response>> SendAsync(StreamIndexOperation operation, CancellationToken cancellationToken = default);
    /// <summary>
    /// A yielded response that succeeds can give its journal id through TryGetJournalId, because
    /// StreamResponse? and StreamResponse are the same runtime type.
    /// </summary>
    IAsyncEnumerable<ValueResponse<StreamResponse?>> StreamAsync(IAsyncEnumerable<StreamOperation> operations, CancellationToken cancellationToken = default);
    Task<Response> SendFullContentTypesAsync(ContentTypesModel contentTypes, bool useNewSlot, CancellationToken cancellationToken = default);
    Task<Response> SendPartialContentTypesAsync(ContentTypesModel contentTypes, bool useNewSlot, CancellationToken cancellationToken = default);
    Task<Response> UpdateContentLanguagesAsync(IEnumerable<string> contentLanguages, bool useNewSlot, CancellationToken cancellationToken = default);
    Task<Response> PurgeContentTypesAsync(string source = "default", bool useNewSlot = false, CancellationToken cancellationToken = default);
    Task<Response> PurgeDataAsync(string source = "default", CancellationToken cancellationToken = default);
    Task<Response> PurgeContentTypesAndDataAsync(string source = "default", bool useNewSlot = false, CancellationToken cancellationToken = default);
    Task<GraphSchemaModel> GetSchemaAsync(string source = "default", CancellationToken cancellationToken = default);
    Task<bool> CheckSourceExistsAsync(string source = "default", CancellationToken cancellationToken = default);
    /// <summary>
    /// A default cache is TimeSpan.Zero.
    /// </summary>
    Task<ValueResponse<Extract>> ExtractAsync(Stream stream, TimeSpan cache = default, CancellationToken cancellationToken = default);
    Task<Response> CloseIndexByLanguageAsync(string language, bool useNewSlot, CancellationToken cancellationToken = default);
    Task<ValueResponse<string>> GetRawJournalDataAsync(string journalId, CancellationToken cancellationToken = default);
    Task<ValueResponse<IndexingJournalModel>> GetJournalDataAsync(string journalId, CancellationToken cancellationToken = default);
    Task<ValueResponse<string>> PushIndexingJobResult(IndexingJobResultModel indexingJobResult, CancellationToken cancellationToken = default);
    /// <summary>
    /// Any int, Guid or string converts to Id implicitly, so an invalid id throws before the call
    /// begins.
    /// </summary>
    Task<ValueResponse<IndexingJobResultModel>> GetIndexingJobResult(Id indexingJobId, CancellationToken cancellationToken = default);
    Task<ValueResponse<IndexingJobStatusModel>> GetIndexingJobStatusAsync(Id indexingJobId, CancellationToken cancellationToken = default);
}
