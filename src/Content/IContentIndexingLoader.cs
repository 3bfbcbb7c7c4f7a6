/*
 * Contract that loads content items for references asynchronously, with cancellation.
 */
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Content;

internal interface IContentIndexingLoader
{
    Task<IEnumerable<IContent>> LoadItemsAsync(IEnumerable<ContentReference> contentReferences, CancellationToken cancellationToken);
}
