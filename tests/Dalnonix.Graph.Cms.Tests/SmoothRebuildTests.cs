/*
 * Drives the smooth-rebuild endpoints under Page with a signed-in admin client and checks both
 * slots of the graph service's default source: the new slot that NewSlot reads and the live one
 * that site.Documents reads. All tests share one site through the class fixture, so each starts by
 * waiting until an earlier test's rebuild job has stopped running. Start, Commit, Abandon and Stop
 * answer a JSON status that StatusAsync reads. Between calls the tests poll GetCurrentState until
 * the rebuild reaches the wanted state. The scheduled job record, looked up by its id in
 * IScheduledJobRepository, is checked for its message or its enabled flag.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dalnonix.Graph.Cms.Job;
using EPiServer.Scheduler;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.Tests;

public class SmoothRebuildTests(SmoothRebuildTests.FastProvisioningSite site) : IClassFixture<SmoothRebuildTests.FastProvisioningSite>
{
    public class FastProvisioningSite : Site
    {
        /// <summary>
        /// The key becomes Dalnonix:ContentGraph:ProvisioningSettings:PollingInterval, and the
        /// value is a TimeSpan string (hours:minutes:seconds.fraction), so 100 ms.
        /// </summary>
        protected override Dictionary<string, string?> Settings => new() { ["ProvisioningSettings:PollingInterval"] = "00:00:00.100" };
    }

    private const string Page = "/EPiServer/Graph/SmoothRebuild/";
    /// <summary>
    /// Id of the rebuild's scheduled job, used to read its IsRunning, IsEnabled and
    /// LastExecutionMessage.
    /// </summary>
    private static readonly Guid Job = Guid.Parse(SmoothRebuildJob.JobId);

    [Fact]
    public async Task Rebuild_fills_the_new_slot_follows_published_content_and_commit_makes_it_live()
    {
        var client = await SignedInIdleAsync();
        // Start answers at once with "provisioning"; the provisioning and first sync round happen
        // in the background.
        Assert.Equal("provisioning", await StatusAsync(client.PostAsync(Page + "Start", null)));
        await EventuallyStateAsync(client, "syncing", "Syncing");
        // After the first round, the new slot already holds the start page.
        Assert.Contains(NewSlot(), d => Name(d) == "Home");

        await PublishAsync(client, "Published while syncing");
        // Content published while syncing reaches the new slot, but the live slot does not get it.
        await Site.EventuallyAsync(NewSlot, s => s.Any(d => Name(d) == "Published while syncing"));
        Assert.DoesNotContain(site.Documents(), d => Name(d) == "Published while syncing");

        // Right after Commit answers, the live read already holds the document, with no polling.
        Assert.Equal("committed", await StatusAsync(client.PostAsync(Page + "Commit", null)));
        Assert.Contains(site.Documents(), d => Name(d) == "Published while syncing");
        // The job run ends after the commit, so the test waits for it to stop running before
        // reading its message.
        var job = await Site.EventuallyAsync(() => Jobs.Get(Job)!, j => !j.IsRunning);
        Assert.Equal("Smooth rebuild Committed.", job.LastExecutionMessage);
    }

    [Fact]
    public async Task Abandon_drops_the_new_slot_and_replays_the_changes_into_the_live_one()
    {
        var client = await SignedInIdleAsync();
        await client.PostAsync(Page + "Start", null);
        await EventuallyStateAsync(client, "syncing", "Syncing");
        await PublishAsync(client, "Published before abandon");

        // After Abandon, the state returns to idle and the change published during syncing ends up
        // in the live slot.
        Assert.Equal("abandoned", await StatusAsync(client.PostAsync(Page + "Abandon", null)));
        await EventuallyStateAsync(client, "idle");
        await Site.EventuallyAsync(site.Documents, s => s.Any(d => Name(d) == "Published before abandon"));

        Assert.Contains(site.Documents(), d => Name(d) == "Published before abandon");
        Assert.Empty(NewSlot());
        // An abandoned rebuild leaves its scheduled job disabled.
        Assert.False(Jobs.Get(Job)!.IsEnabled);
    }

    [Fact]
    public async Task Fallback_language_save_starts_a_rebuild_and_it_blocks_another_save_and_the_reset_until_stopped()
    {
        var client = await SignedInIdleAsync();
        (await client.PostAsync("/cms-standin/languages/sv/fallback?to=en", null)).EnsureSuccessStatusCode();
        // The rebuild may have moved on from provisioning by the time its state is read.
        Assert.Contains((string?)(await Site.JsonAsync(await client.GetAsync(Page + "GetCurrentState")))!["status"], new[] { "provisioning", "rebuilding", "syncing" });

        // While the rebuild runs, a second fallback save answers 400 and ResetAccount answers 409.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/cms-standin/languages/sv/fallback?to=en", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PutAsync(Page + "ResetAccount", null)).StatusCode);

        // Stop answers "idle". After it, reset succeeds and empties both the documents and the
        // content types of the live slot.
        Assert.Equal("idle", await StatusAsync(client.PostAsync(Page + "Stop", null)));
        var reset = await Site.JsonAsync(await client.PutAsync(Page + "ResetAccount", null));
        Assert.Equal("Your account has been reset successfully!", (string?)reset!["message"]);
        Assert.Empty(site.Documents());
        Assert.Empty(site.ContentTypes());
    }

    private IScheduledJobRepository Jobs => site.Services.GetRequiredService<IScheduledJobRepository>();

    /// <summary>An admin's browser, once the rebuild job of an earlier test has ended.</summary>
    private async Task<HttpClient> SignedInIdleAsync()
    {
        // Polls up to the default 60 seconds for the previous test's job to finish.
        await Site.EventuallyAsync(() => Jobs.Get(Job)!.IsRunning, running => !running);
        return await site.SignInAsync();
    }

    /// <summary>
    /// JsonAsync asserts a success status before "status" is read from the body.
    /// </summary>
    private static async Task<string?> StatusAsync(Task<HttpResponseMessage> response) => (string?)(await Site.JsonAsync(await response))!["status"];

    /// <summary>
    /// Waits for the rebuild's status, and for its status message to hold the given text. "Syncing"
    /// comes once a round of the syncing loop is done and the job waits for the next one, so what a
    /// test does next does not meet the job in the middle of a round.
    /// </summary>
    private static async Task EventuallyStateAsync(HttpClient client, string status, string message = "")
    {
        // An empty message matches any status message, because Contains("") is true, so only the
        // status decides.
        var state = await Site.EventuallyAsync(async () => (await Site.JsonAsync(await client.GetAsync(Page + "GetCurrentState")))!,
            s => (string?)s["status"] == status && ((string?)s["statusMessage"] ?? "").Contains(message));
        // Repeating the checks after polling makes a timeout fail with the last state seen.
        Assert.Equal(status, (string?)state["status"]);
        Assert.Contains(message, (string?)state["statusMessage"] ?? "");
    }

    /// <summary>
    /// No parent is given, so the host decides where the article goes.
    /// </summary>
    private static async Task PublishAsync(HttpClient client, string name) =>
        (await client.PostAsJsonAsync("/cms-standin/content", new { type = "ArticlePage", name, language = "en" })).EnsureSuccessStatusCode();

    private List<JsonObject> NewSlot()
    {
        // Copies are made under the store's Gate lock, so the caller can read them after the lock
        // is released while the plug-in keeps writing.
        lock (site.Store.Gate) return site.Store.Slot("default", true).Documents.Values.Select(d => (JsonObject)d.DeepClone()).ToList();
    }

    /// <summary>
    /// Returns null when a document has no _metadata or no display name.
    /// </summary>
    private static string? Name(JsonObject document) => (string?)document["_metadata"]?["displayName___searchable"];
}
