/*
 * IGraphClient over the named clients of GraphConfigurationConstants: POSTs {query, variables} to
 * the service's content/v2 endpoint with the given headers. A failed status throws
 * HttpRequestException; the proxy's raw requests go through the extended-timeout client.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dalnonix.Graph.Core.Configuration;

namespace Dalnonix.Graph.Core.Client;

/// <summary>
/// Keeps only the factory. Each send asks it for a named client, so the handler chain of that name,
/// GraphExceptionHandler included, applies to every request.
/// </summary>
internal sealed class GraphClient(IHttpClientFactory clientFactory) : IGraphClient
{
    /// <summary>
    /// A relative path, which HttpClient resolves against the named client's BaseAddress.
    /// </summary>
    private const string QueryPath = "content/v2";

    public string Query(string query, object? variables, IDictionary<string, string>? headers = null)
    {
        // Blocks on the async send with no cancellation. The body is the JSON object {query,
        // variables}, and a null variables is written as null.
        using var response = SendAsync(GraphConfigurationConstants.ClientName, QueryPath, JsonContent.Create(new { query, variables }), headers, CancellationToken.None).GetAwaiter().GetResult();
        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    public async Task<Stream> QueryAsync(Stream request, IDictionary<string, string>? headers, CancellationToken cancellationToken = default)
    {
        // StreamContent takes over the caller's stream: disposing the request in SendAsync
        // disposes it too.
        var content = new StreamContent(request);
        content.Headers.ContentType = new("application/json");
        // The response is not disposed here, so the returned stream stays readable; disposing it
        // is left to the caller.
        var response = await SendAsync(GraphConfigurationConstants.ClientWithExtendedTimeoutName, QueryPath, content, headers, cancellationToken);
        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }

    public async Task<T?> QueryAsync<T>(string query, object? variables, IDictionary<string, string>? headers = null, bool noCache = false, CancellationToken cancellationToken = default)
    {
        // noCache only changes the path, giving content/v2?cache=false.
        using var response = await SendAsync(GraphConfigurationConstants.ClientName, noCache ? QueryPath + "?cache=false" : QueryPath, JsonContent.Create(new { query, variables }), headers, cancellationToken);
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
        // A body with no top-level data property, such as one that holds only errors, throws with
        // the full JSON in the message.
        if (!document.RootElement.TryGetProperty("data", out var data))
        {
            throw new HttpRequestException("The graph service answered without data: " + document.RootElement.GetRawText());
        }

        // Uses the default serializer options, so property names must match T's casing exactly; a
        // JSON null in data gives null for reference types.
        return data.Deserialize<T>();
    }

    private async Task<HttpResponseMessage> SendAsync(string clientName, string path, HttpContent content, IDictionary<string, string>? headers, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        foreach (var header in headers ?? new Dictionary<string, string>())
        {
            // TryAddWithoutValidation skips header format checks. A header that belongs to the
            // content, such as Content-Type, is refused and dropped without an error.
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        var response = await clientFactory.CreateClient(clientName).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            response.Dispose();
            // StatusCode is still readable after Dispose. For example, a 401 throws "The graph
            // service answered 401: <body>" with StatusCode set to Unauthorized.
            throw new HttpRequestException($"The graph service answered {(int)response.StatusCode}: {body}", null, response.StatusCode);
        }

        return response;
    }
}
