/*
 * Drives content changes through the host's HTTP routes, then polls the graph's stored documents
 * until the expected indexing result shows up. Each test signs in, creates pages with
 * Site.SaveAsync and acts on them. It then waits with Site.EventuallyAsync on a getter and a
 * predicate and asserts on the value returned. Documents are found by their _id:
 * "{guid}_{language}_Published" for a published version, or "{guid}_{workId}_{language}_Draft" for
 * a draft. For example, guid G with draft work ID 7 in English gives "G_7_en_Draft". A removal
 * shows either as a missing document or as one kept with a "_deleted" flag.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EPiServer.Core;
using EPiServer.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.Tests;

public class EventIndexingTests(Site site) : IClassFixture<Site>
{
    [Fact]
    public async Task Publishing_reindexes_the_referring_content_and_the_recycle_bin_leaves_a_tombstone_until_restored()
    {
        var client = await site.SignInAsync();
        // SaveAsync gives back the content reference and the guid: the guid keys the documents,
        // and the reference drives later edits.
        var (page, guid) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Target" });
        var (_, referrer) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Referrer", Properties = new { RelatedPage = page.ID.ToString() } });
        // Only the target's route segment changes, yet the referrer must be resent too, because
        // its RelatedPage link carries the target's URL.
        await Site.SaveAsync(client, new { ContentLink = page.ID.ToString(), Properties = new { RouteSegment = "new-target" } });

        // Both documents are polled until the new URL appears, so the assertion fails only if it
        // never shows up within the wait.
        foreach (var key in new[] { referrer, guid })
            Assert.Contains("/en/new-target/", (await Site.EventuallyAsync(() => Document($"{key}_en_Published"), d => d?.ToJsonString().Contains("/en/new-target/") == true))?.ToJsonString());

        (await client.DeleteAsync($"/cms-standin/content/{page.ID}")).EnsureSuccessStatusCode();
        // Deleting puts the page in the recycle bin; its published document stays as a tombstone
        // with "_deleted" set to true rather than disappearing.
        Assert.True((bool?)(await Site.EventuallyAsync(() => Document($"{guid}_en_Published"), d => d?["_deleted"] is not null))?["_deleted"]);

        (await client.PostAsync($"/cms-standin/content/{page.ID}/move?to={site.Home}", null)).EnsureSuccessStatusCode();
        // Moving it back under Home restores it, and the flag must be gone from the same document.
        Assert.Null((await Site.EventuallyAsync(() => Document($"{guid}_en_Published"), d => d?["_deleted"] is null))?["_deleted"]);
    }

    [Fact]
    public async Task A_language_added_then_deleted_updates_the_graphs_languages_and_closes_its_index()
    {
        var client = await site.SignInAsync();
        var (page, guid) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Bilingual" });

        // Saving with Language "de" adds a German version, which must add "de" to the graph's
        // languages and create a "{guid}_de_Published" document.
        await Site.SaveAsync(client, new { ContentLink = page.ID.ToString(), Language = "de", Name = "Zweisprachig" });
        Assert.Contains("de", await Site.EventuallyAsync(Languages, l => l.Contains("de")));
        Assert.NotNull(await Site.EventuallyAsync(() => Document($"{guid}_de_Published"), d => d is not null));
        // A page in both languages that links the page: its German link loses the German URL.
        var (referrer, referrerGuid) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Referrer" });
        await Site.SaveAsync(client, new { ContentLink = referrer.ID.ToString(), Language = "de", Name = "Verweis", Properties = new { RelatedPage = page.ID.ToString() } });
        // Only the referrer's German version links the page, so its document carries the page's
        // German URL.
        Assert.NotNull(await Site.EventuallyAsync(() => Document($"{referrerGuid}_de_Published"), d => d?.ToJsonString().Contains("/de/bilingual/") == true));

        (await client.DeleteAsync($"/cms-standin/content/{page.ID}/languages/de")).EnsureSuccessStatusCode();
        // With the page's German version gone, the referrer's German link no longer has a German
        // URL to carry.
        Assert.DoesNotContain("/de/bilingual/", (await Site.EventuallyAsync(() => Document($"{referrerGuid}_de_Published"), d => d?.ToJsonString().Contains("/de/bilingual/") == false))?.ToJsonString());
        (await client.DeleteAsync($"/cms-standin/content/{referrer.ID}/languages/de")).EnsureSuccessStatusCode();
        // The referrer held the last other German version, so once it goes the graph's language
        // list must drop "de".
        Assert.DoesNotContain("de", await Site.EventuallyAsync(Languages, l => !l.Contains("de")));
        // Read without polling: by the time the wait above has seen "de" dropped, the German
        // document must already be gone while the English one remains.
        Assert.Null(Document($"{guid}_de_Published"));
        Assert.NotNull(Document($"{guid}_en_Published"));
    }

    [Fact]
    public async Task A_draft_leaves_the_graph_when_its_version_is_deleted_or_it_is_published()
    {
        var client = await site.SignInAsync();
        var (page, guid) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Drafted" });
        var (draft, _) = await Site.SaveAsync(client, new { ContentLink = page.ID.ToString(), Name = "First draft", Status = VersionStatus.CheckedOut });
        // Draft ids include the version's work ID, so two drafts of one page get separate
        // documents.
        var draftId = $"{guid}_{draft.WorkID}_en_Draft";
        Assert.Equal("Draft", (string?)(await Site.EventuallyAsync(() => Document(draftId), d => d is not null))?["_metadata"]?["status"]);
        Assert.NotNull(await Site.EventuallyAsync(() => Document($"{guid}_en_Published"), d => d is not null));

        (await client.DeleteAsync($"/cms-standin/content/{page.ID}/versions/{draft.WorkID}")).EnsureSuccessStatusCode();
        // Deleting just that version removes its draft document outright, with no tombstone.
        Assert.Null(await Site.EventuallyAsync(() => Document(draftId), d => d is null));

        (draft, _) = await Site.SaveAsync(client, new { ContentLink = page.ID.ToString(), Name = "Second draft", Status = VersionStatus.CheckedOut });
        draftId = $"{guid}_{draft.WorkID}_en_Draft";
        Assert.NotNull(await Site.EventuallyAsync(() => Document(draftId), d => d is not null));
        // draft.ToString() is the versioned reference, so this publishes that exact draft version.
        await Site.SaveAsync(client, new { ContentLink = draft.ToString(), Status = VersionStatus.Published });
        Assert.Null(await Site.EventuallyAsync(() => Document(draftId), d => d is null));
        // Publishing removes the draft document and carries the draft's name into the published
        // document.
        Assert.Equal("Second draft", await Site.EventuallyAsync(() => (string?)Document($"{guid}_en_Published")?["_metadata"]?["displayName___searchable"], n => n == "Second draft"));
    }

    [Fact]
    public async Task Content_the_search_indexer_may_no_longer_read_is_removed()
    {
        var client = await site.SignInAsync();
        var (page, guid) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Restricted" });
        Assert.NotNull(await Site.EventuallyAsync(() => Document($"{guid}_en_Published"), d => d is not null));

        (await client.PutAsJsonAsync($"/cms-standin/content/{page.ID}/acl", new[] { new { Name = "Everyone", Access = "Read", EntityType = "Role" } })).EnsureSuccessStatusCode();
        Assert.True((bool?)(await Site.EventuallyAsync(() => Document($"{guid}_en_Published"), d => d?["_deleted"] is not null))?["_deleted"]);
    }

    [Fact]
    public async Task Imported_content_is_sent_once_the_import_completes()
    {
        var client = await site.SignInAsync();
        // The import route answers with an array of content links, and the first one is taken as a
        // string.
        var imported = (await Site.JsonAsync(await client.PostAsJsonAsync("/cms-standin/import", new[] { new { Type = "ArticlePage", Parent = site.Home, Name = "Imported" } })))![0]!;
        // The response holds no guid, so it is looked up in the site's ContentStore from the
        // parsed reference.
        var importedGuid = site.Services.GetRequiredService<ContentStore>().Find(ContentReference.Parse((string)imported!))!.Guid;
        Assert.NotNull(await Site.EventuallyAsync(() => Document($"{importedGuid}_en_Published"), d => d is not null));
    }

    /// <summary>
    /// Scans every stored document for a matching _id; null means "not yet" or "removed" to the
    /// polls above.
    /// </summary>
    private JsonObject? Document(string id) => site.Documents().FirstOrDefault(d => (string?)d["_id"] == id);

    private List<string?> Languages()
    {
        // Reads under Store.Gate; a missing or non-array Languages value gives an empty list.
        lock (site.Store.Gate) return (site.Store.Slot("default", false).Languages as JsonArray ?? []).Select(l => (string?)l).ToList();
    }
}
