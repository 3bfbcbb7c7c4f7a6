/*
 * Stands in for the remote graph service: the web app on a loopback address, its credential check
 * and its endpoints. Every call needs the Basic credentials (app key and secret) the plug-in's
 * clients send, except the GraphiQL and portal pages, queries with ?auth=<single key> (read only) and the
 * portal's instance permissions (a Bearer token). Paths, under api/content/v2/ (?id=<source>,
 * &version=new for the new slot): types (PUT full, POST partial, GET the schema, DELETE purges),
 * data (POST an NDJSON stream, DELETE purges), sources (DELETE purges types and data), languages
 * (PUT the list, DELETE languages/{language}), journal/{id}, jobs (POST a result, GET jobs/{id},
 * GET jobs/{id}/status), extract (POST the file's bytes: text, HTML or PDF). Besides: POST content/v2 (GraphQL; 400
 * when the query can't run), app/graphiql, portal/{instance}, clientlog, api/provisioning/operations,
 * api/portal/instance-permissions.
 * Build makes the app, so tests can start it in-process; Program runs it.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace GraphService;

public static class GraphServiceApp
{
    private const string Content = "/api/content/v2/";

    /// <param name="url">A loopback address, such as http://127.0.0.1:0 for a free port.</param>
    /// <param name="instanceIds">The portal instances a signed-in user may open, comma-separated.</param>
    public static WebApplication Build(string url, string appKey, string secret, string singleKey = "", string instanceIds = "")
    {
        if (!IPAddress.TryParse(new Uri(url).Host, out var address) || !IPAddress.IsLoopback(address))
        {
            throw new ArgumentException("The graph service stand-in listens on a loopback address only.", nameof(url));
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton<GraphStore>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<GraphStore>();
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(appKey + ":" + secret));

        app.Use(async (context, next) =>
        {
            var request = context.Request;
            var authorization = request.Headers.Authorization.ToString();
            context.Items["app"] = authorization == basic;
            // For the portal paths any non-empty Bearer token is let through without the token
            // itself being checked. A real identity check would validate the token before
            // answering.
            if (authorization == basic
                || request.Path.StartsWithSegments("/app/graphiql")
                || request.Path.StartsWithSegments("/portal")
                || request.Path == "/content/v2" && singleKey != "" && request.Query["auth"] == singleKey
                || request.Path.StartsWithSegments("/api/portal") && authorization.StartsWith("Bearer ") && authorization.Length > 7)
            {
                await next();
                return;
            }

            await Results.Problem(statusCode: 401, title: "Unauthorized", detail: "The credentials are missing or wrong.").ExecuteAsync(context);
        });

        IResult Locked(Func<IResult> action)
        {
            try
            {
                lock (store.Gate)
                {
                    return action();
                }
            }
            catch (JsonException ex)
            {
                return Results.Problem(statusCode: 400, title: "Bad request", detail: ex.Message);
            }
        }

        static string Source(HttpRequest r) => r.Query["id"].FirstOrDefault() ?? "default";
        Slot SlotOf(HttpRequest r) => store.Slot(Source(r), r.Query["version"] == "new");
        IResult NotFound(string what) => Results.Problem(statusCode: 404, title: "Not found", detail: what + " was not found.");

        app.MapPut(Content + "types", (HttpRequest r, JsonObject model) => Locked(() => { store.SaveTypes(SlotOf(r), model, true); return Results.Ok(); }));
        app.MapPost(Content + "types", (HttpRequest r, JsonObject model) => Locked(() => { store.SaveTypes(SlotOf(r), model, false); return Results.Ok(); }));
        app.MapGet(Content + "types", (HttpRequest r) => Locked(() => r.Query["version"] == "new" || store.Exists(Source(r))
            ? Results.Json(GraphStore.Schema(SlotOf(r)))
            : NotFound($"Source '{Source(r)}'")));
        app.MapDelete(Content + "types", (HttpRequest r) => Locked(() => { store.SaveTypes(SlotOf(r), [], true); return Results.Ok(); }));
        app.MapDelete(Content + "data", (HttpRequest r) => Locked(() => { SlotOf(r).Documents.Clear(); return Results.Ok(); }));
        app.MapDelete(Content + "sources", (HttpRequest r) => Locked(() =>
        {
            var slot = SlotOf(r);
            store.SaveTypes(slot, [], true);
            slot.Documents.Clear();
            return Results.Ok();
        }));
        app.MapPut(Content + "languages", (HttpRequest r, JsonArray languages) => Locked(() => { SlotOf(r).Languages = languages; return Results.Ok(); }));
        app.MapDelete(Content + "languages/{language}", (HttpRequest r, string language) => Locked(() => { GraphStore.CloseLanguage(SlotOf(r), language); return Results.Ok(); }));

        app.MapPost(Content + "data", async (HttpRequest r) =>
        {
            var body = await new StreamReader(r.Body).ReadToEndAsync();
            return Locked(() => Results.Json(new { journalId = store.Stream(Source(r), body) }));
        });
        app.MapGet(Content + "journal/{id}", (string id) => Locked(() => store.Journal(id) is { } journal ? Results.Json(journal) : NotFound($"Journal '{id}'")));
        app.MapPost(Content + "jobs", (JsonObject result) => Locked(() => Results.Text(store.PushJob(result))));
        app.MapGet(Content + "jobs/{id}", (string id) => Locked(() => store.Job(id) is { } job ? Results.Json(job) : NotFound($"Job '{id}'")));
        app.MapGet(Content + "jobs/{id}/status", (string id) => Locked(() => store.JobStatus(id) is { } status ? Results.Json(status) : NotFound($"Job '{id}'")));
        app.MapPost(Content + "extract", async (HttpRequest r) =>
        {
            using var buffer = new MemoryStream();
            await r.Body.CopyToAsync(buffer);
            return Results.Json(Extract(buffer.ToArray()));
        });

        app.MapPost("/content/v2", (HttpContext c, JsonObject request) => Locked(() =>
            GraphQuery.Execute(store, request, h => c.Request.Headers[h].FirstOrDefault(), c.Items["app"] is true) is var result && result.ContainsKey("data")
                ? Results.Json(result) : Results.Json(result, statusCode: 400)));
        app.MapGet("/app/graphiql", () => Results.Content(GraphiQLPage, "text/html"));
        app.MapGet("/portal/{instanceId}", (string instanceId) => Results.Content(
            $"<!DOCTYPE html><html><head><title>Portal (graph service stand-in)</title></head><body><h1>Instance {System.Net.WebUtility.HtmlEncode(instanceId)}</h1></body></html>", "text/html"));

        app.MapPost("/clientlog", (JsonObject log, ILogger<GraphStore> logger) =>
        {
            logger.LogInformation("Client log: {log}", log.ToJsonString());
            return Locked(() => { store.ClientLogs.Add(log); return Results.Ok(); });
        });

        // A deploy operation provisions the new slot when it is created, so it is completed at once.
        app.MapPost("/api/provisioning/operations", (JsonObject body) => Locked(() =>
        {
            if ((string?)body["operationType"] != "deploy" || (string?)body["version"] != "new")
            {
                return Results.Json(new { code = "UNSUPPORTED_OPERATION", message = "Only the deploy of a new version is supported." }, statusCode: 400);
            }

            store.Deploy(body["languages"]);
            var id = Guid.NewGuid().ToString("N");
            var now = DateTimeOffset.UtcNow;
            store.Operations[id] = new JsonObject
            {
                ["operationId"] = id, ["operationType"] = "deploy", ["status"] = "completed",
                ["createdAt"] = now, ["updatedAt"] = now, ["completedAt"] = now,
                ["result"] = new JsonObject { ["success"] = true, ["status"] = 200 }
            };
            return Results.Json(new { operationId = id }, statusCode: 202);
        }));
        app.MapGet("/api/provisioning/operations/{id}", (string id) => Locked(() => store.Operations.TryGetValue(id, out var operation) ? Results.Json(operation) : NotFound($"Operation '{id}'")));

        // Every Bearer caller gets the same instances from instanceIds, whatever user the token
        // names. The real API answers per signed-in user.
        app.MapGet("/api/portal/instance-permissions", (string? instanceId, int? size) => Results.Json(new
        {
            items = instanceIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(i => instanceId is null || string.Equals(i, instanceId, StringComparison.OrdinalIgnoreCase))
                .Take(size ?? 200)
                .Select(i => new Dictionary<string, string> { ["InstanceId"] = i })
        }));

        return app;
    }

    /// <summary>Plain text, HTML (without its tags, with its lang) and PDF give their text; anything else an error.</summary>
    private static JsonObject Extract(byte[] bytes)
    {
        string? text;
        var pdf = bytes.AsSpan().StartsWith("%PDF-"u8);
        try
        {
            if (pdf)
            {
                using var document = PdfDocument.Open(bytes);
                text = string.Join(' ', document.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text));
            }
            else
            {
                text = new UTF8Encoding(false, true).GetString(bytes);
            }
        }
        catch (Exception exception) when (pdf || exception is DecoderFallbackException)
        {
            text = null;
        }

        if (text is null || text.Any(c => char.IsControl(c) && !char.IsWhiteSpace(c)))
        {
            return new JsonObject { ["type"] = "", ["language"] = "", ["text"] = "", ["error"] = new JsonObject { ["status"] = 415, ["message"] = "The file is neither plain text, HTML nor a readable PDF." } };
        }

        if (pdf)
        {
            return new JsonObject { ["type"] = "application/pdf", ["language"] = "", ["text"] = text };
        }

        var html = Regex.IsMatch(text, @"<(html|body|p|div|h[1-6]|span|br|!doctype)\b", RegexOptions.IgnoreCase);
        var language = html ? Regex.Match(text, @"<html[^>]*\blang=[""']?([\w-]+)", RegexOptions.IgnoreCase).Groups[1].Value : "";
        if (html)
        {
            text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, @"<(script|style)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]*>", " "));
        }

        return new JsonObject { ["type"] = html ? "text/html" : "text/plain", ["language"] = language, ["text"] = Regex.Replace(text, @"\s+", " ").Trim() };
    }

    /// <summary>
    /// Unlike the GraphiQL IDE, this page has no schema explorer, completion or history. It only
    /// posts the text area's query, with the auth value from its own address, and prints the JSON
    /// reply.
    /// </summary>
    private const string GraphiQLPage = """
        <!DOCTYPE html>
        <html><head><title>GraphiQL (graph service stand-in)</title></head>
        <body>
        <h1>GraphiQL</h1>
        <textarea id="query" rows="16" cols="100">{ _Content(limit: 10) { total items { _metadata { displayName locale types } } } }</textarea>
        <p><button onclick="run()">Run</button></p>
        <pre id="result"></pre>
        <script>
        async function run() {
          const auth = new URLSearchParams(location.search).get('auth') || '';
          const response = await fetch('../content/v2?auth=' + encodeURIComponent(auth), {
            method: 'POST', headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify({ query: document.getElementById('query').value })
          });
          document.getElementById('result').textContent = JSON.stringify(await response.json(), null, 2);
        }
        </script>
        </body></html>
        """;
}
