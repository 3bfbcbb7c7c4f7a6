/*
 * Holds the node name for one HTML element and the renames for its attribute names.
 */
namespace Dalnonix.Graph.Cms.Content.Models.RichText;

internal class ElementMapping
{
    public ElementMapping(string mappedName)
    {
        this.MappedName = mappedName;
        this.AttributeMappings = new Dictionary<string, string>();
    }

    public string MappedName { get; }

    public IDictionary<string, string> AttributeMappings { get; set; }
}
