/*
 * Sends GraphQL queries to the graph service's query endpoint: synchronously returning the JSON
 * text, as a raw request body returning the response stream (the proxy), or deserializing the
 * response's data into T.
 */
namespace Dalnonix.Graph.Core.Client;

internal interface IGraphClient
{
    string Query(string query, object? variables, IDictionary<string, string>? headers = null);

    Task<Stream> QueryAsync(Stream request, IDictionary<string, string>? headers, CancellationToken cancellationToken = default);

    /// <summary>
    /// With noCache the service answers from its current data, bypassing any cached result.
    /// </summary>
    Task<T?> QueryAsync<T>(string query, object? variables, IDictionary<string, string>? headers = null, bool noCache = false, CancellationToken cancellationToken = default);
}
