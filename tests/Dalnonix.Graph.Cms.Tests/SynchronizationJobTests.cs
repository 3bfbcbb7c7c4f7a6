/*
 * Runs the plug-in's full and delta synchronization jobs through the host's job endpoints. Each
 * test checks the run message against what the live default slot of the graph service holds.
 * RunAsync records LastExecution before the start and polls until the job has stopped with a later
 * LastExecution, so a run that ended earlier is not taken for this one. Link finds content by name
 * among all descendants of the root. Tests in a class share one site, so content a test adds is
 * deleted in a finally block. The delta tests run on a site with EventIndexingEnabled set to
 * false.
 */
using System.Net.Http.Json;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Cms.Job.Internal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Hosting;
using EPiServer.Scheduler;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.Tests;

public class SynchronizationJobTests(Site site) : IClassFixture<Site>
{
    /// <summary>
    /// Id of the full content indexing job.
    /// </summary>
    private static readonly Guid Full = Guid.Parse(ContentIndexingJob.JobId);

    [Fact]
    public async Task Full_job_sends_types_and_every_content_version_and_language_then_sums_up_the_journals()
    {
        var job = await RunAsync(site, await site.SignInAsync(), Full);

        Assert.False(job.HasLastExecutionFailed, job.LastExecutionMessage);
        Assert.Contains("/EPiServer/Graph/Journal/?jobId=", job.LastExecutionMessage);
        // Expects 8 items sent and no failures in the summary that the job writes.
        Assert.Contains("Send content | Sent: 8", job.LastExecutionMessage);
        Assert.Contains("Journals: 1 • ", job.LastExecutionMessage);
        Assert.Contains("Failed: 0", job.LastExecutionMessage);
        var documents = site.Documents().Select(d => (string)d["_id"]!).ToList();
        // Ids show that a Swedish published version and an English previous version were both
        // sent.
        Assert.Contains(documents, id => id.EndsWith("_sv_Published"));
        Assert.Contains(documents, id => id.EndsWith("_en_Previous"));
        Assert.True(site.ContentTypes().ContainsKey("ArticlePage"));
    }

    [Fact]
    public async Task Full_job_reports_its_step_while_running_and_stopping_it_cancels_it()
    {
        var client = await site.SignInAsync();
        var jobs = site.Services.GetRequiredService<IScheduledJobRepository>();
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The graph service answers nothing while its lock is held, so the job waits on its first step.
        var holder = Task.Factory.StartNew(() => { lock (site.Store.Gate) { held.Set(); release.Wait(); } }, TaskCreationOptions.LongRunning);
        // Waiting here makes sure the lock is held before the job starts.
        held.Wait();
        try
        {
            (await client.PostAsync($"/cms-standin/jobs/{Full}/start", null)).EnsureSuccessStatusCode();
            // Polls until the job reports a status, which should name its first step, content
            // types.
            var status = await Site.EventuallyAsync(() => jobs.Get(Full)!.CurrentStatusMessage, s => s is not null);
            Assert.Contains("content types", status);
            (await client.PostAsync($"/cms-standin/jobs/{Full}/stop", null)).EnsureSuccessStatusCode();
        }
        finally
        {
            // Released in finally, so the graph service is unblocked for the rest of the class
            // even when an assert fails.
            release.Set();
            await holder;
        }

        var job = await Site.EventuallyAsync(() => jobs.Get(Full)!, j => !j.IsRunning);
        // A stopped run is not marked as failed; its message says it was canceled.
        Assert.False(job.HasLastExecutionFailed, job.LastExecutionMessage);
        Assert.Contains("canceled", job.LastExecutionMessage, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Full_job_summary_counts_the_item_the_graph_rejects()
    {
        var client = await site.SignInAsync();
        var home = Link(site, "Home");
        // The Heading alone is GraphStore.MaxDocumentBytes single-byte characters, so the whole
        // document is larger than that.
        var saved = await Site.JsonAsync(await client.PostAsJsonAsync("/cms-standin/content", new
        {
            type = "ArticlePage", parent = home.ToString(), name = "Too large",
            properties = new { Heading = new string('x', GraphService.GraphStore.MaxDocumentBytes) },
        }));
        try
        {
            var job = await RunAsync(site, client, Full);

            Assert.True(job.LastExecutionMessage!.Contains("Failed: 1"), job.LastExecutionMessage);
            Assert.DoesNotContain(site.Documents(), d => (string?)d["_metadata"]?["displayName___searchable"] == "Too large");
        }
        finally
        {
            // Permanently deleting the page keeps it out of later runs in this shared site.
            await client.DeleteAsync($"/cms-standin/content/{(string)saved!["contentLink"]!}?permanent=true");
        }
    }

    [Fact]
    public async Task Requests_sent_while_an_indexing_job_runs_carry_its_id()
    {
        // With this context set, both named HTTP clients below send og-job-id "job-7". Only the
        // request headers are checked, not the answers.
        site.Services.GetRequiredService<IGraphSynchronizationContextAccessor>().Context = new FullIndexingGraphSynchronizationContext("job-7", 0, CancellationToken.None);

        foreach (var name in new[] { "Dalnonix.Graph.Cms.Client.Default", "Dalnonix.Graph.Core.GraphClient.Client" })
        {
            using var response = await site.Services.GetRequiredService<IHttpClientFactory>().CreateClient(name).GetAsync("api/content/v2/types");
            Assert.Equal(["job-7"], response.RequestMessage!.Headers.GetValues("og-job-id"));
        }
    }

    internal static ContentReference Link(Site site, string name)
    {
        var store = site.Services.GetRequiredService<ContentStore>();
        // First throws if no descendant has that name.
        return store.GetDescendents(new ContentReference(ContentStore.RootId)).First(l => store.Get<IContent>(l).Name == name);
    }

    /// <summary>Starts the job from the host's job endpoint and waits for its run to end.</summary>
    internal static async Task<ScheduledJob> RunAsync(Site site, HttpClient client, Guid id)
    {
        var jobs = site.Services.GetRequiredService<IScheduledJobRepository>();
        // Baseline for telling this run from earlier ones.
        var before = jobs.Get(id)!.LastExecution;
        (await client.PostAsync($"/cms-standin/jobs/{id}/start", null)).EnsureSuccessStatusCode();
        return await Site.EventuallyAsync(() => jobs.Get(id)!, j => !j.IsRunning && j.LastExecution > before, 60);
    }
}

public class DeltaSynchronizationJobTests(DeltaSynchronizationJobTests.NoEventsSite site) : IClassFixture<DeltaSynchronizationJobTests.NoEventsSite>
{
    /// <summary>Event indexing off, so only the jobs send changes.</summary>
    public class NoEventsSite : Site
    {
        protected override Dictionary<string, string?> Settings => new() { ["EventIndexingEnabled"] = "false" };
    }

    [Fact]
    public async Task Delta_job_schedules_the_full_job_first_then_sends_edits_and_removes_deletions_once()
    {
        var client = await site.SignInAsync();
        var jobs = site.Services.GetRequiredService<IScheduledJobRepository>();
        var delta = Guid.Parse(DeltaSynchronizationJob.JobId);
        var full = Guid.Parse(ContentIndexingJob.JobId);

        // The first delta run ends canceled, with a message starting "Canceled. Waiting", because
        // the full job has to run first.
        var waiting = await SynchronizationJobTests.RunAsync(site, client, delta);
        Assert.StartsWith("Canceled. Waiting", waiting.LastExecutionMessage);
        // LastExecution past DateTime.MinValue means the full job scheduled by the delta run has
        // now run.
        var synced = await Site.EventuallyAsync(() => jobs.Get(full)!, j => !j.IsRunning && j.LastExecution > DateTime.MinValue, 60);
        Assert.False(synced.HasLastExecutionFailed, synced.LastExecutionMessage);

        var about = SynchronizationJobTests.Link(site, "About us");
        var news = SynchronizationJobTests.Link(site, "News");
        // Posting a contentLink edits the existing page instead of creating one.
        await Site.JsonAsync(await client.PostAsJsonAsync("/cms-standin/content", new { contentLink = about.ToString(), name = "About us, edited" }));
        (await client.DeleteAsync($"/cms-standin/content/{news}?permanent=true")).EnsureSuccessStatusCode();
        var job = await SynchronizationJobTests.RunAsync(site, client, delta);

        Assert.False(job.HasLastExecutionFailed, job.LastExecutionMessage);
        var names = site.Documents().Select(d => (string?)d["_metadata"]?["displayName___searchable"]).ToList();
        Assert.Contains("About us, edited", names);
        // The deleted page is gone from the live slot, and a third run finds nothing left to send.
        Assert.DoesNotContain("News", names);
        Assert.Contains("Nothing to synchronize", (await SynchronizationJobTests.RunAsync(site, client, delta)).LastExecutionMessage);
    }
}
