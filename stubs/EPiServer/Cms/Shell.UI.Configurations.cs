/*
 * Stands in for the host's API: EPiServer.Cms.Shell.UI.Configurations.CmsFeatureOptions, the CMS
 * UI's feature switches.
 */
namespace EPiServer.Cms.Shell.UI.Configurations;

public class CmsFeatureOptions
{
    public SectionsVisibilityOptions SectionsVisibility { get; set; } = new();
}

/// <summary>Which optional sections and properties the editing UI shows.</summary>
public class SectionsVisibilityOptions
{
    public bool VisibleInMenuProperty { get; set; }
}
