/*
 * Whether the add-on sends its error messages to the graph service's client log.
 */
namespace Dalnonix.Graph.Cms.Configuration;

public class GraphLoggingOptions
{
    public bool AllowSendingLogs { get; set; } = true;
}
