/*
 * Sends smooth rebuild commands and state queries to the graph gateway through a named HttpClient.
 * Begin, abandon and commit all go through PostContent, which serializes the given state to JSON,
 * passes it through an in-memory zip entry and uploads the result as one multipart form part.
 * GetState reads the current state through GetContent and deserializes it. A non-200 status or a
 * thrown exception is logged and becomes a null result, so callers check for null instead of
 * catching.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using EPiServer.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Core.Config;

namespace Dalnonix.Graph.Cms.SmoothRebuild;

/// <summary>
/// Wrapper class for sending Smooth Rebuild Api calls to Dalnonix Graph Gateway.
/// The calls passes on smooth rebuild state in json content.
/// </summary>
public class SmoothRebuildApi : ISmoothRebuildApi
{
    private static readonly ILogger Logger = LogManager.GetLogger(typeof(SmoothRebuildApi));

    private readonly HttpClient _httpClient;

    public SmoothRebuildApi(IHttpClientFactory httpClientFactory, IOptions<HttpClientSettings> httpClientSettings)
    {
        // Relative paths such as "smoothRebuild" are sent through this named client, so they
        // depend on the base address registered for it.
        _httpClient = httpClientFactory.CreateClient(HttpClientNames.GraphGateway);
        // The timeout is whole seconds from settings; with 30, a slower call throws inside
        // SendAsync and ends as null through the catch.
        _httpClient.Timeout = TimeSpan.FromSeconds(httpClientSettings.Value.GatewayTimeoutSeconds);
    }

    public async Task<string?> PostSyncingBegin(SmoothRebuildState syncSmoothRebuildState)
    {
        return await PostContent(syncSmoothRebuildState, "smoothRebuild", HttpMethod.Post);
    }

    /// <summary>
    /// Abandon and commit use PATCH on sub-paths of the same resource and the same upload format as
    /// begin.
    /// </summary>
    public async Task<string?> PatchSyncingAbandon(SmoothRebuildState syncSmoothRebuildState)
    {
        return await PostContent(syncSmoothRebuildState, "smoothRebuild/abandon", HttpMethod.Patch);
    }

    public async Task<string?> PatchSyncingCommit(SmoothRebuildState syncSmoothRebuildState)
    {
        return await PostContent(syncSmoothRebuildState, "smoothRebuild/commit", HttpMethod.Patch);
    }

    public async Task<SmoothRebuildState?> GetState()
    {
        var result = await GetContent("smoothRebuild");

        // Null when the call failed or the body was empty; Deserialize runs outside GetContent's
        // try, so a malformed body throws here.
        return !string.IsNullOrEmpty(result) ? JsonSerializer.Deserialize<SmoothRebuildState>(result) : null;
    }

    /// <summary>
    /// Get content
    /// </summary>
    private async Task<string?> GetContent(string path)
    {
        // Stays null unless the gateway answers exactly 200; other codes such as 204 are only
        // logged.
        string? content = null;
        try
        {
            using var reqMsg = new HttpRequestMessage(HttpMethod.Get, path);
            var httpResponseMessage = await _httpClient.SendAsync(reqMsg);

            if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
            {
                // OK
                content = await httpResponseMessage.Content.ReadAsStringAsync();
            }
            else
            {
                Logger.Information($"Remote call failed: {(int)httpResponseMessage.StatusCode} {httpResponseMessage.StatusCode}");
            }
        }
        catch (Exception e)
        {
            Logger.Error("Smooth rebuild api call failed with", e);
        }

        return content;
    }

    /// <summary>
    /// Post serialized state as json to graph sync api
    /// </summary>
    private async Task<string?> PostContent<T>(T toSerialize, string path, HttpMethod httpMethod)
    {
        string? newSlot = null;
        try
        {
            using var reqMsg = new HttpRequestMessage(httpMethod, path);
            // Receives the JSON bytes read back from the zip entry; if the entry is missing it
            // stays empty and an empty part is still sent.
            var memoryStream = new MemoryStream();
            var zipFile = GenerateZipFile(JsonSerializer.Serialize(toSerialize));
            using (var archive = new ZipArchive(zipFile, ZipArchiveMode.Read))
            {
                // The entry is looked up under the same constant GenerateZipFile writes it with,
                // so both must keep using it.
                var entry = archive.GetEntry(DeltaSyncZipGenerator.SYNCZIPNAME);
                if (entry != null)
                {
                    using var stream = entry.Open();
                    var tempMemoryStream = new MemoryStream();
                    stream.CopyTo(tempMemoryStream);
                    tempMemoryStream.Position = 0;
                    tempMemoryStream.CopyTo(memoryStream);
                }
            }

            // Rewind so StreamContent sends from the first byte instead of an empty remainder.
            memoryStream.Position = 0;
            // The boundary ends with the current Unix time in seconds, so it varies between calls.
            var content = new MultipartFormDataContent(@"-------Upload----" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            content.Add(new StreamContent(memoryStream) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }, "data", "smoothRebuild.json");
            reqMsg.Content = content;
            var httpResponseMessage = await _httpClient.SendAsync(reqMsg);

            if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
            {
                // OK
                newSlot = await httpResponseMessage.Content.ReadAsStringAsync();
            }
            else
            {
                Logger.Information($"Remote call failed: {(int)httpResponseMessage.StatusCode} {httpResponseMessage.StatusCode}");
            }
        }
        catch (Exception e)
        {
            Logger.Error("Smooth rebuild api call failed with", e);
        }

        return newSlot;
    }

    private Stream GenerateZipFile(string json)
    {
        var stream = new MemoryStream();

        // leaveOpen is true because disposing the archive writes the zip's central directory and
        // would otherwise close the returned stream.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            var fileInArchive = archive.CreateEntry(DeltaSyncZipGenerator.SYNCZIPNAME, CompressionLevel.Optimal);
            using var entryStream = fileInArchive.Open();
            using var fileToCompressStream = new MemoryStream(Encoding.UTF8.GetBytes(json));

            fileToCompressStream.CopyTo(entryStream);
        }

        // Rewind so the reader starts at the zip header.
        stream.Position = 0;

        return stream;
    }
}
