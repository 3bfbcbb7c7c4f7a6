/*
 * Fixed names for the service's HTTP clients, a standard one and one with an extended timeout, and
 * for the configuration section.
 */
namespace Dalnonix.Graph.Core.Configuration;

internal static class GraphConfigurationConstants
{
    public const string ClientName = "Dalnonix.Graph.Core.GraphClient.Client";
    public const string ClientWithExtendedTimeoutName = "Dalnonix.Graph.Core.GraphClient.Client.Extended";
    public const string ConfigurationSectionName = "Dalnonix:ContentGraph";
}
