/*
 * Connection settings for the graph service, bound from the "Dalnonix:ContentGraph" section: the
 * application key and its Base64 secret, the gateway address, the portal instance id and the
 * single key that read-only clients such as GraphiQL use.
 */
namespace Dalnonix.Graph.Core.Configuration;

public class GraphOptions
{
    public string AppKey { get; set; } = string.Empty;

    public string Secret { get; set; } = string.Empty;

    public Uri GatewayAddress { get; set; } = null!;

    public string? InstanceId { get; set; }

    public string SingleKey { get; set; } = string.Empty;
}
