/*
 * Calls the sync client directly on sites whose plug-in settings are changed. One site caps
 * request size at 1500 through RequestMaxSize; the other sends a Secret that differs from the one
 * the graph service was built with.
 */
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.Tests;

public class SmallRequestSite : Site
{
    protected override Dictionary<string, string?> Settings => new() { ["RequestMaxSize"] = "1500" };
}

public class SyncClientBatchTests(SmallRequestSite site) : IClassFixture<SmallRequestSite>
{
    private static StreamIndexOperation<IndexedContent> Index(int id, string name, string body)
    {
        // The metadata lists the types ClientTestPage and _Content, uses a fresh GUID, and has
        // version 1 and language en.
        var metadata = new MetadataProperties(ContentTypeBase.Page, ["ClientTestPage", "_Content"], Guid.NewGuid(), 1, "en") { DisplayName = name };
        // The client-test- prefix lets the check at the end pick these documents out of the shared
        // store.
        return new() { Id = $"client-test-{id}", Document = new IndexedContent(new ContentReference(id), metadata) { Properties = { ["Body"] = body } } };
    }

    [Fact]
    public async Task A_stream_is_split_before_the_request_limit_and_oversized_or_empty_documents_are_not_sent()
    {
        // Two 600-character bodies, an index operation with no document, and a 2000-character body
        // that exceeds the 1500 limit by itself.
        StreamOperation[] operations = [Index(11, "One", new('a', 600)), Index(12, "Two", new('b', 600)), new StreamIndexOperation<IndexedContent> { Id = "client-test-14" }, Index(13, "Huge", new('c', 2000))];

        var responses = await site.Services.GetRequiredService<ISyncClient>().StreamAsync(operations.ToAsyncEnumerable()).ToListAsync();

        // Three responses, each for one item, with one answered 413; only documents 11 and 12
        // reach the store.
        Assert.Equal([(1, null), (1, 413), (1, null)], responses.Select(r => (r.SentItemsCount, r.Error?.Status)));
        Assert.Equal(["client-test-11", "client-test-12"], site.Documents().Select(d => (string)d["_id"]!).Where(id => id.StartsWith("client-test-")).Order());
    }
}

public class WrongSecretSite : Site
{
    /// <summary>
    /// Differs from Site.Secret, which the graph service checks requests against.
    /// </summary>
    protected override Dictionary<string, string?> Settings => new() { ["Secret"] = "d3Xtpuzee9NvnrO7" };
}

public class SyncClientCredentialTests(WrongSecretSite site) : IClassFixture<WrongSecretSite>
{
    [Fact]
    public async Task A_wrong_secret_gives_an_error_response()
    {
        // Even an empty content types model is refused, coming back as Result.Error with status
        // 401.
        var response = await site.Services.GetRequiredService<ISyncClient>().SendPartialContentTypesAsync(new ContentTypesModel(), false);

        Assert.Equal((Result.Error, 401), (response.Result, response.Error?.Status));
    }
}
