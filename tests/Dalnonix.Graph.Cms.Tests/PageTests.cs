/*
 * Tests the plug-in's pages under /EPiServer/Graph/: the GraphiQL and portal frames, the menu and
 * module options, the journal pages of a full job, the query proxy and the content indexing store.
 * They run on PageSite, where content reaches the graph only when a test synchronizes it through
 * the store's SynchronizeContent action. Access rules are checked by signing in as different
 * users. These are the default sign-in, an editor in CmsEditors, a reviewer, a visitor with no
 * roles, and editors whose sign-in carries an instance permissions address.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dalnonix.Graph.Cms.Job.Internal;
using Dalnonix.Graph.Core.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dalnonix.Graph.Cms.Tests;

public class PageTests(PageTests.PageSite site) : IClassFixture<PageTests.PageSite>
{
    /// <summary>
    /// The portal's instance is set, content goes to the graph only when a test sends it, and an
    /// item of 14 to 20 kB is near the request limit.
    /// </summary>
    public class PageSite : Site
    {
        /// <summary>
        /// EventIndexingEnabled off means a save sends nothing, so sync status starts as notsynced.
        /// RequestMaxSize of 20000 is the limit the 15000-character Heading in the store test is
        /// measured against.
        /// </summary>
        protected override Dictionary<string, string?> Settings => new()
        {
            ["InstanceId"] = "instance-1", ["EventIndexingEnabled"] = "false", ["SyncMenuEnabled"] = "false",
            ["RequestMaxSize"] = "20000",
        };
    }

    private const string Module = "/EPiServer/Graph/";

    /// <summary>
    /// Read from the options on each use, so assertions compare against the gateway address the
    /// site is configured with.
    /// </summary>
    private string Gateway => site.Services.GetRequiredService<IOptions<GraphOptions>>().Value.GatewayAddress.ToString();

    [Fact]
    public async Task GraphiQL_pages_frame_the_gateways_explorer_each_behind_its_policy()
    {
        var (admin, editor) = (await site.SignInAsync(), await site.SignInAsync("editor", "CmsEditors"));

        // The frame's src is the gateway's GraphiQL app with the single-key auth value.
        Assert.Contains($"<iframe id=\"graphiql\" title=\"GraphiQL\" src=\"{Gateway}app/graphiql?auth=test-single-key", await admin.GetStringAsync(Module + "AdminGraphiQL/Index"));
        Assert.Contains($"src=\"{Gateway}app/graphiql?auth=test-single-key", await editor.GetStringAsync(Module + "EditGraphiQL/Index"));
        // The admin page is closed to the editor even though the edit page above is open to it.
        Assert.Equal(HttpStatusCode.Forbidden, (await editor.GetAsync(Module + "AdminGraphiQL/Index")).StatusCode);
    }

    [Fact]
    public async Task Portal_opens_for_a_user_permitted_on_the_instance_and_is_not_found_for_others()
    {
        var page = await (await PortalUserAsync("portal-user")).GetStringAsync(Module + "GraphPortal/Index");

        // The portal frame points at the gateway's portal for the configured "instance-1".
        Assert.Contains($"<iframe id=\"portal\" title=\"Graph Portal\" src=\"{Gateway}portal/instance-1\"", page);
        var editor = await site.SignInAsync("editor", "CmsEditors");
        // Without instance permissions the page answers 404, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await editor.GetAsync(Module + "GraphPortal/Index")).StatusCode);
        // A permission check that failed is asked again on the next visit, not remembered.
        var failed = await site.SignInAsync("retry-user", "CmsEditors&instancePermissions=" + Uri.EscapeDataString(Gateway + "api/portal/unavailable"));
        Assert.Equal(HttpStatusCode.NotFound, (await failed.GetAsync(Module + "GraphPortal/Index")).StatusCode);
        // The same user, now with the working permissions address, gets the portal.
        Assert.Contains("<iframe id=\"portal\"", await (await PortalUserAsync("retry-user")).GetStringAsync(Module + "GraphPortal/Index"));
    }

    [Fact]
    public async Task Menu_lists_GraphiQL_and_the_portal_when_available_and_the_module_carries_the_options()
    {
        async Task<List<string>> PathsAsync(HttpClient client) =>
            (await Site.JsonAsync(await client.GetAsync("/cms-standin/menu")))!.AsArray().Select(i => (string)i!["path"]!).ToList();
        var admin = await site.SignInAsync();

        var paths = await PathsAsync(admin);
        var texts = (await Site.JsonAsync(await admin.GetAsync("/cms-standin/menu")))!.AsArray().ToDictionary(i => (string)i!["path"]!, i => (string?)i!["text"]);
        // Menu texts are keyed by path, and both scheduled-jobs entries must carry their display
        // names.
        Assert.Equal(("GraphiQL", "Smooth Rebuild"), (texts["/global/cms/admin/scheduledjobs/graphiql"], texts["/global/cms/admin/scheduledjobs/smoothrebuild"]));
        Assert.Contains("/global/cms/admin/scheduledjobs/graphiql", paths);
        Assert.Contains("/global/cms/graphiql", paths);
        // The default sign-in has no instance permissions, so the portal entry is absent for it.
        Assert.DoesNotContain("/global/cms/graph-portal", paths);
        Assert.DoesNotContain("/global/cms/admin/scheduledjobs/journal", paths);
        Assert.Contains("/global/cms/graph-portal", await PathsAsync(await PortalUserAsync("menu-user")));
        Assert.DoesNotContain("/global/cms/admin/scheduledjobs/graphiql", await PathsAsync(await site.SignInAsync("editor", "CmsEditors")));
        var module = (await Site.JsonAsync(await admin.GetAsync("/cms-standin/modules")))!.AsArray().Single(m => (string?)m!["moduleName"] == "Graph")!;
        // synchronizeMenuEnabled follows SyncMenuEnabled=false, while indexingEnabled is expected
        // true although EventIndexingEnabled is false.
        Assert.Equal((false, true), ((bool)module["synchronizeMenuEnabled"]!, (bool)module["indexingEnabled"]!));
    }

    [Fact]
    public async Task Journal_page_of_a_finished_full_job_lists_its_journals_and_items_through_the_store()
    {
        var admin = await site.SignInAsync();
        // Runs the full job to completion and keeps it for its last execution message.
        var job = await SynchronizationJobTests.RunAsync(site, admin, Guid.Parse(ContentIndexingJob.JobId));

        // Group 1 is the whole href and group 2 the jobId value: for href="x?jobId=42" they are
        // "x?jobId=42" and "42".
        var href = Regex.Match(job.LastExecutionMessage!, "href=\"([^\"]+jobId=([^\"]+))\"");
        // The journal page embeds the job id as a script constant.
        Assert.Contains($"const jobId = \"{href.Groups[2].Value}\"", await admin.GetStringAsync(href.Groups[1].Value));
        var result = (await Site.JsonAsync(await admin.GetAsync(Module + "stores/journal/GetJobResult?jobId=" + href.Groups[2].Value)))!;
        // The first journal in the job's result must have succeeded.
        var journal = result["details"]![0]!;
        Assert.Equal("Success", (string?)journal["status"]);
        var stream = (await Site.JsonAsync(await admin.GetAsync(Module + "stores/journal/GetJournalStream?journalId=" + journal["journalId"])))!;
        Assert.True((bool)stream["ok"]!);
        // The stream's data is itself a JSON string, so it is parsed a second time to reach its
        // items.
        Assert.NotEmpty(JsonNode.Parse((string)stream["data"]!)!["items"]!.AsArray());
        // Editors may not open the journal page.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await site.SignInAsync("editor", "CmsEditors")).GetAsync(href.Groups[1].Value)).StatusCode);
    }

    [Fact]
    public async Task Proxy_answers_a_query_with_what_the_callers_user_and_roles_may_read()
    {
        var admin = await site.SignInAsync();
        // Once the ACL below is set, the page is readable only by Reviewers and the SearchIndexer
        // role.
        var link = await SaveAsync(admin, new { Type = "ArticlePage", Name = "Reviewers only", Properties = new { Heading = "For reviewers" } });
        (await admin.PutAsJsonAsync($"/cms-standin/content/{link}/acl", new[] { new { Name = "Reviewers", Access = "Read", EntityType = "Role" }, new { Name = "SearchIndexer", Access = "Read", EntityType = "Role" } })).EnsureSuccessStatusCode();
        // With event indexing off, the page reaches the graph only through this explicit
        // synchronization.
        await StoreAsync(admin, "SynchronizeContent", link);
        var query = new { query = "{ _Content(where: { _metadata: { displayName: { eq: \"Reviewers only\" } } }) { total } }" };
        // Posts the same query through the proxy as the given user and reads _Content.total.
        async Task<int> TotalAsync(HttpClient client) => (int)(await Site.JsonAsync(await client.PostAsJsonAsync(Module + "Proxy/Query", query)))!["data"]!["_Content"]!["total"]!;

        // A reviewer finds the page, the default sign-in without the Reviewers role does not, and
        // a visitor with no roles is refused outright.
        Assert.Equal(1, await TotalAsync(await site.SignInAsync("reviewer", "CmsEditors,Reviewers")));
        Assert.Equal(0, await TotalAsync(admin));
        Assert.Equal(HttpStatusCode.Forbidden, (await (await site.SignInAsync("visitor", "")).PostAsJsonAsync(Module + "Proxy/Query", query)).StatusCode);
    }

    [Fact]
    public async Task Proxy_answers_400_with_the_services_message_when_the_query_fails()
    {
        var response = await (await site.SignInAsync()).PostAsJsonAsync(Module + "Proxy/Query", new { query = "{ _Content(" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The service's parse error text is passed through in the 400 body.
        Assert.Contains("Syntax Error", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Content_indexing_store_synchronizes_an_item_and_reports_its_size_and_sync_status()
    {
        var editor = await site.SignInAsync("editor", "CmsEditors");
        // A 15000-character Heading pushes the draft's size toward the 20000 request limit, which
        // GetContentSize must report as "warning".
        var link = await SaveAsync(editor, new { Type = "ArticlePage", Name = "Draft", Properties = new { Heading = new string('x', 15000) }, Status = "CheckedOut" });
        // Nothing was sent on save, so the status starts as notsynced.
        Assert.Equal("notsynced", (string?)await StoreAsync(editor, "GetSyncStatus", link));

        var sent = (await StoreAsync(editor, "SynchronizeContent", link)).AsArray();
        // The reply holds one entry per item sent, and this item's result is 1.
        Assert.Equal(1, (int)sent.Single()!["result"]!);
        Assert.Equal("synced", (string?)await StoreAsync(editor, "GetSyncStatus", link));
        // GetContentSize takes the link and language and reports on the current version.
        var size = (await StoreAsync(editor, "GetContentSize", new { ContentLink = link, Language = "en" }))["currentVersion"]!;
        Assert.Equal((link, "warning"), ((string?)size["contentLink"], (string?)size["status"]));

        // A save within a second of the graph's lastModified counts as synced.
        await Task.Delay(1100);
        // Saving the draft again keeps the same content link.
        Assert.Equal(link, await SaveAsync(editor, new { ContentLink = link, Name = "Draft, edited", Status = "CheckedOut" }));
        Assert.Equal("outdated", (string?)await StoreAsync(editor, "GetSyncStatus", link));
        var visitor = await site.SignInAsync("visitor", "");
        // A visitor with no roles may not call the store.
        Assert.Equal(HttpStatusCode.Forbidden, (await visitor.PostAsJsonAsync(Module + "stores/contentindexing/SynchronizeContent", link)).StatusCode);
    }

    /// <summary>
    /// An editor signed in through the hosting platform's identity, with the graph's instance
    /// permissions (their address follows the roles in the sign-in's query).
    /// </summary>
    private Task<HttpClient> PortalUserAsync(string user) =>
        site.SignInAsync(user, "CmsEditors&instancePermissions=" + Uri.EscapeDataString(Gateway + "api/portal/instance-permissions"));

    /// <summary>
    /// Posts the content to the host and returns its contentLink string.
    /// </summary>
    private static async Task<string> SaveAsync(HttpClient client, object content) =>
        (string)(await Site.JsonAsync(await client.PostAsJsonAsync("/cms-standin/content/", content)))!["contentLink"]!;

    /// <summary>
    /// Posts the body as JSON to the named action of the content indexing store and returns the
    /// parsed reply.
    /// </summary>
    private static async Task<JsonNode> StoreAsync(HttpClient client, string action, object body) =>
        (await Site.JsonAsync(await client.PostAsJsonAsync(Module + "stores/contentindexing/" + action, body)))!;
}
