/*
 * The program as example/ starts it (its Program, the host stand-in and the plug-in), against the
 * graph service stand-in started in-process on a loopback port. One site per test class.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EPiServer.Core;
using EPiServer.Hosting;
using GraphService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Graph.Cms.Tests;

public class Site : IAsyncLifetime
{
    public const string AppKey = "test-app-key";
    public const string Secret = "dGVzdC1zZWNyZXQtb2YtdGhlLWdyYXBoLXN0YW5kLWlu";

    private WebApplication? _graph;
    private WebApplicationFactory<Program>? _example;

    public GraphStore Store => _graph!.Services.GetRequiredService<GraphStore>();

    public IServiceProvider Services => _example!.Services;

    /// <summary>Settings of the plug-in (section Dalnonix:ContentGraph) that a test class changes.</summary>
    protected virtual Dictionary<string, string?> Settings => [];

    public async Task InitializeAsync()
    {
        _graph = GraphServiceApp.Build("http://127.0.0.1:0", AppKey, Secret, "test-single-key", "instance-1");
        await _graph.StartAsync();
        var settings = new Dictionary<string, string?>
        {
            ["Dalnonix:ContentGraph:GatewayAddress"] = _graph.Urls.First() + "/",
            ["Dalnonix:ContentGraph:AppKey"] = AppKey,
            ["Dalnonix:ContentGraph:Secret"] = Secret,
            ["Dalnonix:ContentGraph:SingleKey"] = "test-single-key",
        };
        foreach (var (key, value) in Settings)
            settings["Dalnonix:ContentGraph:" + key] = value;
        _example = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseEnvironment("Development")
            .ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(settings)));
        _ = _example.Server;
    }

    public async Task DisposeAsync()
    {
        if (_example is not null) await _example.DisposeAsync();
        if (_graph is not null) await _graph.DisposeAsync();
    }

    /// <summary>A browser signed in through the host's stand-in sign-in.</summary>
    public async Task<HttpClient> SignInAsync(string user = "admin", string roles = "CmsAdmins,CmsEditors")
    {
        var client = _example!.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        (await client.GetAsync($"/cms-standin/signin?user={user}&roles={roles}")).EnsureSuccessStatusCode();
        return client;
    }

    /// <summary>The start page's link, without its version.</summary>
    public string Home => Services.GetRequiredService<ContentStore>().GetChildren<IContent>(ContentReference.RootPage, new LoaderOptions())
        .First(c => c.Name == "Home").ContentLink.ToReferenceWithoutVersion().ToString();

    /// <summary>Saves content through the host's editing action; answers its version and GUID.</summary>
    public static async Task<(ContentReference Link, Guid Guid)> SaveAsync(HttpClient client, object content)
        => await JsonAsync(await client.PostAsJsonAsync("/cms-standin/content", content)) is { } saved ? (ContentReference.Parse((string)saved["contentLink"]!), (Guid)saved["guid"]!) : default;

    /// <summary>The documents the stand-in holds in the live slot of the default source.</summary>
    public List<JsonObject> Documents()
    {
        lock (Store.Gate) return Store.Slot("default", false).Documents.Values.Select(d => (JsonObject)d.DeepClone()).ToList();
    }

    public JsonObject ContentTypes()
    {
        lock (Store.Gate) return (JsonObject)Store.Slot("default", false).ContentTypes.DeepClone();
    }

    /// <summary>Waits for work the plug-in does in the background.</summary>
    public static Task<T> EventuallyAsync<T>(Func<T> read, Func<T, bool> done, int seconds = 60)
        => EventuallyAsync(() => Task.FromResult(read()), done, seconds);

    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> done, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        var value = await read();
        while (!done(value) && DateTime.UtcNow < until)
        {
            await Task.Delay(100);
            value = await read();
        }
        return value;
    }

    public static async Task<JsonNode?> JsonAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text);
    }
}
