/*
 * Queries the graph-backed areas of the host's search route for pages, blocks and media. Each hit
 * is checked for its title, category, edit URL, icon, tooltip values and metadata. Page and block
 * content comes from the full job, and media from an upload. Has serves as the poll predicate
 * until a named item appears in the wanted deleted state.
 */
using System.Text.Json.Nodes;
using Dalnonix.Graph.Cms.Job.Internal;

namespace Dalnonix.Graph.Cms.Tests;

public class SearchTests(Site site) : IClassFixture<Site>
{
    /// <summary>
    /// A missing _deleted counts as false, so a live document matches only when deleted is false.
    /// </summary>
    private static bool Has(List<JsonObject> documents, string name, bool deleted = false)
        => documents.Any(d => (string?)d["_metadata"]?["displayName___searchable"] == name && ((bool?)d["_deleted"] ?? false) == deleted);

    /// <summary>
    /// The roots parameter is added only when given, and the query goes into the URL as passed, so
    /// callers encode it themselves.
    /// </summary>
    private static async Task<JsonArray> SearchAsync(HttpClient client, string area, string query, string? roots = null)
        => (JsonArray)(await Site.JsonAsync(await client.GetAsync($"/cms-standin/search?area={area}&q={query}" + (roots is null ? "" : $"&roots={roots}"))))!;

    [Fact]
    public async Task Pages_are_found_by_a_word_of_the_text_by_id_and_within_a_root_and_a_block_in_two_languages_once()
    {
        // The example's content, sent to the graph by the full job.
        var editor = await site.SignInAsync();
        await SynchronizationJobTests.RunAsync(site, editor, Guid.Parse(ContentIndexingJob.JobId));

        // "Elsewhere" is only the text of a link on the article.
        var page = Assert.Single(await SearchAsync(editor, "CMS/pages-graph", "elsewhere"))!;
        Assert.Equal(("About us", "Pages"), ((string?)page["title"], (string?)page["category"]));
        // The metadata Id is what the edit URL and the id tooltip carry.
        var id = (string)page["metadata"]!["Id"]!;
        Assert.Equal($"/EPiServer/CMS/?content={id}&lang=en", (string?)page["url"]);
        Assert.Equal("epi-resourceIcon epi-resourceIcon-page", (string?)page["iconCssClass"]);
        // Tooltips are keyed by the last segment of their label, so a label ending in "/id"
        // becomes "id".
        var tips = page["toolTipElements"]!.AsArray().ToDictionary(t => ((string)t!["label"]!).Split('/')[^1], t => (string?)t!["value"]);
        Assert.Equal(id, tips["id"]);
        Assert.True(DateTime.TryParse(tips["changed"], out _) && DateTime.TryParse(tips["created"], out _), page.ToJsonString());
        Assert.Equal("Article", tips["pagetype"]);

        // Searching the part of the Id before its first underscore finds the page by id alone.
        var byId = Assert.Single(await SearchAsync(editor, "CMS/pages-graph", id.Split('_')[0]))!;
        Assert.Equal(id, (string?)byId["metadata"]!["Id"]);
        // Limiting the search to the page's parent still finds only "About us".
        var underStart = await SearchAsync(editor, "CMS/pages-graph", "us", (string)page["metadata"]!["ParentId"]!);
        Assert.Equal("About us", (string?)Assert.Single(underStart)!["title"]);
        // A root with nothing matching gives an empty result.
        Assert.Empty(await SearchAsync(editor, "CMS/pages-graph", "us", "9999"));
        Assert.Empty(await SearchAsync(editor, "CMS/pages-graph", ""));
        // A backslash that starts no known escape ("about\us") is searched as typed.
        Assert.Contains("About us", (await SearchAsync(editor, "CMS/pages-graph", "about%5Cus")).Select(p => (string?)p!["title"]));

        // The teaser block stands in two languages and is found once.
        var block = Assert.Single(await SearchAsync(editor, "CMS/blocks-graph", "teaser"))!;

        Assert.Equal(("Welcome teaser", "Blocks"), ((string?)block["title"], (string?)block["category"]));
        Assert.Equal("epi-resourceIcon epi-resourceIcon-block", (string?)block["iconCssClass"]);
        // The last tooltip value is the block type.
        Assert.Equal("Teaser", block["toolTipElements"]!.AsArray().Select(t => (string?)t!["value"]).Last());
    }

    [Fact]
    public async Task Media_sent_to_the_recycle_bin_is_found_there_only()
    {
        var editor = await site.SignInAsync();
        // Uploaded under parent 3 with no content type.
        var upload = await Site.JsonAsync(await editor.PostAsync("/cms-standin/content/media?parent=3&name=brochure.pdf",
            new ByteArrayContent("%PDF-1.4 brochure"u8.ToArray())));
        var link = (string)upload!["contentLink"]!;
        await Site.EventuallyAsync(site.Documents, d => Has(d, "brochure.pdf"));
        (await editor.DeleteAsync($"/cms-standin/content/{link.Split('_')[0]}")).EnsureSuccessStatusCode();
        // Waits for the tombstone, the document with _deleted set to true.
        await Site.EventuallyAsync(site.Documents, d => Has(d, "brochure.pdf", deleted: true));

        // Searched under root 2, the deleted brochure is found, and its ParentId now reads 2.
        var found = Assert.Single(await SearchAsync(editor, "CMS/files-graph", "brochure", "2"))!;

        Assert.Equal(("brochure.pdf", "Media"), ((string?)found["title"], (string?)found["category"]));
        Assert.Equal("2", (string?)found["metadata"]!["ParentId"]);
        // Without a root, the deleted file isn't found.
        Assert.Empty(await SearchAsync(editor, "CMS/files-graph", "brochure"));
    }
}
