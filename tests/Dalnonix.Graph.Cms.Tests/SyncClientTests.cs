using System.Text.Json.Nodes;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Core.Client;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.Tests;

public class SyncClientTests(Site site) : IClassFixture<Site>
{
    private ISyncClient Client => site.Services.GetRequiredService<ISyncClient>();

    internal static StreamIndexOperation<IndexedContent> Index(int id, string name, string body = "")
    {
        var metadata = new MetadataProperties(ContentTypeBase.Page, ["ClientTestPage", "_Content"], Guid.NewGuid(), 1, "en") { DisplayName = name };
        return new() { Id = $"client-test-{id}", Document = new IndexedContent(new ContentReference(id), metadata) { Properties = { ["Body"] = body } } };
    }

    [Fact]
    public async Task Content_types_sent_come_back_in_the_schema()
    {
        var model = new ContentTypesModel();
        model.AddSchema(new ContentSchema(GraphContentTypeDefinition.Create("ClientTestPage", ["_Content"], [new GraphPropertyDefinition("Body", GraphPropertyType.String)])));

        var response = await Client.SendPartialContentTypesAsync(model, false);

        Assert.Equal(Result.Ok, response.Result);
        Assert.Contains("Body", (await Client.GetSchemaAsync()).ContentTypes["ClientTestPage"]);
        Assert.True((await Client.GetSchemaAsync("no-such-source")).IsEmpty);
    }

    [Fact]
    public async Task Streamed_items_leave_a_journal_that_a_pushed_job_result_reports()
    {
        StreamOperation[] operations = [Index(1, "First"), Index(2, "Second"), new StreamDeleteOperation { Id = "client-test-1", HardDeleted = true }];

        var batch = Assert.Single(await Client.StreamAsync(operations.ToAsyncEnumerable()).ToListAsync());

        Assert.Equal(3, batch.SentItemsCount);
        Assert.True(batch.TryGetJournalId(out var journalId));
        var journal = (await Client.GetJournalDataAsync(journalId)).Value!;
        Assert.Equal(["created", "created", "deleted"], journal.Items.Select(i => (i.Index ?? i.Delete)!.Result));
        Assert.Equal("client-job", (await Client.PushIndexingJobResult(new IndexingJobResultModel { Id = "client-job", Details = [new IndexingJobResultItem { JournalId = journalId }] })).Value);
        Assert.Equal(IndexingJobStatus.Success, (await Client.GetIndexingJobResult("client-job")).Value!.Details!.Single().Status);
        var status = (await Client.GetIndexingJobStatusAsync("client-job")).Value!;
        Assert.Equal((IndexingJobStatus.Done, 1), (status.Status, status.SucceededJournalIds));
        var ids = site.Documents().Select(d => (string)d["_id"]!).ToList();
        Assert.True(ids.Contains("client-test-2") && !ids.Contains("client-test-1"), string.Join(", ", ids));
    }

    [Fact]
    public async Task A_query_finds_a_sent_document_by_a_word_of_its_name()
    {
        Assert.Equal(Result.Ok, (await Client.SendAsync(Index(3, "Quiet orchard walk"))).Result);

        var data = await site.Services.GetRequiredService<IGraphClient>().QueryAsync<JsonObject>(
            "query($word: String) { _Content(where: { _metadata: { displayName: { match: $word } } }) { items { _metadata { displayName } } } }", new { word = "orchard" });

        Assert.Equal("Quiet orchard walk", (string?)data!["_Content"]!["items"]![0]!["_metadata"]!["displayName"]);
    }

    [Fact]
    public async Task Requests_sent_while_an_indexing_job_runs_carry_its_id()
    {
        site.Services.GetRequiredService<IGraphSynchronizationContextAccessor>().Context = new FullIndexingGraphSynchronizationContext("job-7", 0, CancellationToken.None);

        foreach (var name in new[] { "Dalnonix.Graph.Cms.Client.Default", "Dalnonix.Graph.Core.GraphClient.Client" })
        {
            using var response = await site.Services.GetRequiredService<IHttpClientFactory>().CreateClient(name).GetAsync("api/content/v2/types");
            Assert.Equal(["job-7"], response.RequestMessage!.Headers.GetValues("og-job-id"));
        }
    }
}

public class SmallRequestSite : Site
{
    protected override Dictionary<string, string?> Settings => new() { ["RequestMaxSize"] = "1500" };
}

public class SyncClientBatchTests(SmallRequestSite site) : IClassFixture<SmallRequestSite>
{
    [Fact]
    public async Task A_stream_is_split_before_the_request_limit_and_oversized_or_empty_documents_are_not_sent()
    {
        StreamOperation[] operations = [SyncClientTests.Index(11, "One", new('a', 600)), SyncClientTests.Index(12, "Two", new('b', 600)), new StreamIndexOperation<IndexedContent> { Id = "client-test-14" }, SyncClientTests.Index(13, "Huge", new('c', 2000))];

        var responses = await site.Services.GetRequiredService<ISyncClient>().StreamAsync(operations.ToAsyncEnumerable()).ToListAsync();

        Assert.Equal([(1, null), (1, 413), (1, null)], responses.Select(r => (r.SentItemsCount, r.Error?.Status)));
        Assert.Equal(["client-test-11", "client-test-12"], site.Documents().Select(d => (string)d["_id"]!).Where(id => id.StartsWith("client-test-")).Order());
    }
}

public class WrongSecretSite : Site
{
    protected override Dictionary<string, string?> Settings => new() { ["Secret"] = "d3Jvbmctc2VjcmV0" };
}

public class SyncClientCredentialTests(WrongSecretSite site) : IClassFixture<WrongSecretSite>
{
    [Fact]
    public async Task A_wrong_secret_gives_an_error_response()
    {
        var response = await site.Services.GetRequiredService<ISyncClient>().SendPartialContentTypesAsync(new ContentTypesModel(), false);

        Assert.Equal((Result.Error, 401), (response.Result, response.Error?.Status));
    }
}
