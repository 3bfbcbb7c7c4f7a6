/*
 * Settings of the edit-UI search through the graph service.
 */
namespace Dalnonix.Graph.Cms.Configuration;

public class GraphSearchProviderOptions
{
    public bool IncludeExpiredContentInEditorSearch { get; set; }
}
