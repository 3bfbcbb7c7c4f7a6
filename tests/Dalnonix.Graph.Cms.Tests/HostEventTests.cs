/*
 * Each test triggers one host action over HTTP and then inspects the documents kept in the
 * "default" slot of the site's store. It first waits for the document the action should change,
 * then polls again until the expected change appears. Stored reads a document under the store's
 * lock. Because each send stores a new object, comparing references shows whether a document was
 * sent again. The last test also runs scheduled jobs through SynchronizationJobTests.RunAsync and
 * checks what the delta run reports.
 */
using System.Text.Json.Nodes;
using Dalnonix.Graph.Cms.Job.Internal;
using EPiServer.Core;
using EPiServer.Hosting;
using EPiServer.Scheduler;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.Tests;

/// <summary>The plug-in's handlers for projects, page type conversion, common drafts, content sources and activity truncation, reached through the host's actions.</summary>
public class HostEventTests(Site site) : IClassFixture<Site>
{
    [Fact]
    public async Task A_draft_added_to_a_project_carries_the_project_until_it_is_removed()
    {
        var client = await site.SignInAsync();
        var (page, guid) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Planned" });
        var (draft, _) = await Site.SaveAsync(client, new { ContentLink = page.ID.ToString(), Name = "Planned draft", Status = VersionStatus.CheckedOut });
        var id = $"{guid}_{draft.WorkID}_en_Draft";
        // Waits for the draft document first, so the project checks start from a stored draft.
        await Site.EventuallyAsync(() => Stored(id), d => d is not null);
        // The project gets name "Spring" and alias "spring"; the id from the response addresses it
        // in the item routes.
        var project = (int)(await Site.JsonAsync(await client.PostAsync("/cms-standin/projects?name=Spring&alias=spring", null)))!["id"]!;

        (await client.PostAsync($"/cms-standin/projects/{project}/items/{draft}", null)).EnsureSuccessStatusCode();
        // The alias lands in _metadata.changeset and the name in _changesetMetadata.changesetName.
        var inProject = await Site.EventuallyAsync(() => Stored(id), d => d?["_changesetMetadata"] is not null);
        Assert.Equal(("spring", "Spring"), ((string?)inProject?["_metadata"]?["changeset"], (string?)inProject?["_changesetMetadata"]?["changesetName"]));

        (await client.DeleteAsync($"/cms-standin/projects/{project}/items/{draft}")).EnsureSuccessStatusCode();
        var removed = await Site.EventuallyAsync(() => Stored(id), d => d?["_changesetMetadata"] is null);
        // Once removed from the project, the draft falls back to the "default" changeset and loses
        // _changesetMetadata.
        Assert.Equal("default", (string?)removed?["_metadata"]?["changeset"]);
    }

    [Fact]
    public async Task A_page_converted_recursively_is_sent_with_the_new_type_and_so_are_its_descendants_of_its_former_type()
    {
        var client = await site.SignInAsync();
        var (page, guid) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Converted", Properties = new { Heading = "Carried over" } });
        var (_, child) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = page.ID.ToString(), Name = "Converted child" });

        (await client.PostAsync($"/cms-standin/content/{page.ID}/convert?to=StartPage&recursive=true", null)).EnsureSuccessStatusCode();

        // Recursive conversion must send both the page and its ArticlePage child with __typename
        // StartPage; each is polled separately.
        foreach (var key in new[] { guid, child })
        {
            var document = await Site.EventuallyAsync(() => Stored($"{key}_en_Published"), d => (string?)d?["__typename"] == "StartPage");
            Assert.Equal("StartPage", (string?)document?["__typename"]);
        }

        // The Heading set before conversion must still be in the converted page's document.
        Assert.Contains("Carried over", Stored($"{guid}_en_Published")!.ToJsonString());
    }

    [Fact]
    public async Task Making_an_older_draft_the_common_draft_moves_the_default_changeset_to_it()
    {
        var client = await site.SignInAsync();
        var (page, guid) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Drafted twice" });
        var (older, _) = await Site.SaveAsync(client, new { ContentLink = page.ID.ToString(), Name = "Older draft", Status = VersionStatus.CheckedOut });
        var (newer, _) = await Site.SaveAsync(client, new { ContentLink = page.ID.ToString(), Name = "Newer draft", Status = VersionStatus.CheckedOut });
        // Returns null both when the draft's document is missing and when it has no changeset.
        string? Changeset(ContentReference draft) => (string?)Stored($"{guid}_{draft.WorkID}_en_Draft")?["_metadata"]?["changeset"];
        // Of the two drafts, the newer one starts in the "default" changeset.
        Assert.Equal("default", await Site.EventuallyAsync(() => Changeset(newer), c => c == "default"));

        (await client.PostAsync($"/cms-standin/content/{older}/commondraft", null)).EnsureSuccessStatusCode();

        // After the older draft becomes the common draft, it holds "default" and the newer draft's
        // changeset, or its whole document, is gone.
        Assert.Equal("default", await Site.EventuallyAsync(() => Changeset(older), c => c == "default"));
        Assert.Null(await Site.EventuallyAsync(() => Changeset(newer), c => c is null));
    }

    [Fact]
    public async Task A_changed_external_item_sends_the_content_bound_to_it_and_its_referrers_and_an_unbound_one_sends_nothing()
    {
        var client = await site.SignInAsync();
        var (page, guid) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Bound" });
        var (_, referrer) = await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Bound referrer", Properties = new { RelatedPage = page.ID.ToString() } });
        (await client.PostAsync($"/cms-standin/contentsources/bindings?content={page}&externalIdentifier=product-1", null)).EnsureSuccessStatusCode();
        // One key is the bound page's own document, the other the referrer's, which links the page
        // through RelatedPage.
        var ids = new[] { $"{guid}_en_Published", $"{referrer}_en_Published" };
        // Keeps both stored objects once they exist, for the reference comparisons below.
        var sent = await Site.EventuallyAsync(() => ids.Select(Stored).ToList(), d => d.All(x => x is not null));

        (await client.PostAsync("/cms-standin/contentsources/changes?externalIdentifiers=product-2", null)).EnsureSuccessStatusCode();
        // A change for an identifier no content is bound to must leave both documents as the very
        // same objects, meaning nothing was resent; this is checked right after the call, without
        // waiting.
        Assert.All(ids.Zip(sent), x => Assert.Same(x.Second, Stored(x.First)));

        (await client.PostAsync("/cms-standin/contentsources/changes?externalIdentifiers=product-1", null)).EnsureSuccessStatusCode();
        // A change for the bound identifier must replace both objects: the bound page and the page
        // that refers to it.
        Assert.True(await Site.EventuallyAsync(() => ids.Zip(sent).All(x => !ReferenceEquals(x.Second, Stored(x.First))), s => s));
    }

    [Fact]
    public async Task Edits_after_the_last_synchronization_survive_a_truncation_of_the_activity_log_and_the_next_delta_run_sends_them()
    {
        var client = await site.SignInAsync();
        var jobs = site.Services.GetRequiredService<IScheduledJobRepository>();
        // The first delta run has the full job run first; the full job records the last activity.
        await SynchronizationJobTests.RunAsync(site, client, Guid.Parse(DeltaSynchronizationJob.JobId));
        // Waits until the full job has finished at least one run, because the delta run above
        // starts it first.
        await Site.EventuallyAsync(() => jobs.Get(Guid.Parse(ContentIndexingJob.JobId))!, j => !j.IsRunning && j.LastExecution > DateTime.MinValue);
        // This save comes after the full job's recorded activity, so only the activity log holds
        // it.
        await Site.SaveAsync(client, new { Type = "ArticlePage", Parent = site.Home, Name = "Edited after the full job" });

        var truncated = await Site.JsonAsync(await client.PostAsync("/cms-standin/activities/truncate", null));

        // At least one entry must be removed, or the truncation case is not exercised.
        Assert.True((int)truncated!["removed"]! > 0);
        var delta = await SynchronizationJobTests.RunAsync(site, client, Guid.Parse(DeltaSynchronizationJob.JobId));
        // The delta run must still find the edit; "Nothing to synchronize" would mean it was lost
        // along with the truncated log.
        Assert.DoesNotContain("Nothing to synchronize", delta.LastExecutionMessage);
    }

    /// <summary>The document as the stand-in holds it: a new object each time it is sent.</summary>
    private JsonObject? Stored(string id)
    {
        // Returns the stored object itself, so callers can compare references; null when the id is
        // absent.
        lock (site.Store.Gate) return site.Store.Slot("default", false).Documents.GetValueOrDefault(id);
    }
}
