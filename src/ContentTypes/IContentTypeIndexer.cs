/*
 * Internal contract for pushing content type schemas to the index, either all of them or a named
 * subset; each call yields a response object.
 */
using Dalnonix.Graph.Cms.Client.Responses;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal interface IContentTypeIndexer
{
    /// <summary>
    /// Reindex all the content types
    /// </summary>
    /// <param name="cancellationToken">Abort the process</param>
    /// <returns>Response object with result (Success, Warnings, Errors, etc.)</returns>
    Task<Response> IndexFullAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Partial update keyed by content type name strings; the token defaults to none.
    /// </summary>
    Task<Response> UpdateAsync(IEnumerable<string> contentTypes, CancellationToken cancellationToken = default);
}
