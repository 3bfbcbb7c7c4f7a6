/*
 * Contract for indexing and deleting content in the index. It indexes one reference, a batch or an
 * async stream of references, and deletes single versions or whole content items.
 */
using EPiServer.Core;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;

namespace Dalnonix.Graph.Cms.Content;

internal interface IContentIndexer
{
    /// <summary>
    /// useQueue defaults to true for every indexing overload.
    /// </summary>
    Task<Response> IndexAsync(IndexableContentReference contentReference, bool useQueue = true, CancellationToken cancellationToken = default);
    /// <summary>
    /// Job context is optional.
    /// </summary>
    Task<IEnumerable<Response>> IndexAsync(IEnumerable<IndexableContentReference> contentReferences, bool useQueue = true, GraphIndexingJobSynchronizationContext? context = null, CancellationToken cancellationToken = default);
    Task<IEnumerable<Response>> IndexStreamedAsync(IAsyncEnumerable<IndexableContentReference> contentReferences, bool useQueue = true, GraphIndexingJobSynchronizationContext? context = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The overloads differ only in element type, so the argument's type picks versions or whole
    /// content.
    /// </summary>
    Task<IEnumerable<Response>> DeleteAsync(IEnumerable<DeletedContentVersion> items, GraphIndexingJobSynchronizationContext? context = null, CancellationToken cancellationToken = default);
    Task<IEnumerable<Response>> DeleteAsync(IEnumerable<DeletedContent> items, GraphIndexingJobSynchronizationContext? context = null, CancellationToken cancellationToken = default);
}
