/*
 * Checks that, on start, the plug-in sends the site's schema to the graph, and that the schema the
 * sync client then reads back contains every global contract.
 */
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.Tests;

public class StartTests(Site site) : IClassFixture<Site>
{
    [Fact]
    public async Task Start_sends_the_schema_of_the_site_when_the_graph_lacks_the_global_contracts()
    {
        // Polls up to 60 seconds for ArticlePage to appear; the asserts below show the types JSON
        // if it never does.
        var types = await Site.EventuallyAsync(site.ContentTypes, t => t.ContainsKey("ArticlePage"));

        Assert.True(types.ContainsKey("ArticlePage"), types.ToJsonString());
        Assert.True(types.ContainsKey("_Content"));
        // The graph then holds every global contract, so a restart sends no schema.
        var schema = await site.Services.GetRequiredService<ISyncClient>().GetSchemaAsync("default", CancellationToken.None);
        Assert.All(site.Services.GetRequiredService<GraphContentTypeDefinitions>().GlobalContractSchemas, c => Assert.True(schema.Contains(c), c.Name));
    }
}
