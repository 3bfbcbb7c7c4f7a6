/*
 * Stands in for the host's API: EPiServer.Shell.Web.Mvc.Html.ToolTipElement, one labelled row of a
 * tooltip in the editing UI.
 */
namespace EPiServer.Shell.Web.Mvc.Html;

public class ToolTipElement(string label, string value)
{
    public string Label { get; } = label;

    public string Value { get; } = value;
}
