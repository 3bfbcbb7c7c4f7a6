/*
 * Gathers the string keys of feature switches as internal constants, so every check in this
 * assembly spells each key the same way.
 */
namespace EPiServer.Cms.FeatureManagement;

internal static class Features
{
    public const string OpeEnabled = "ope_enabled";

    public const string ContentBindingsEnabled = "content_bindings_enabled";

    public const string CmpTurnstileTrackingEnabled = "cmp_turnstile_tracking_enabled";

    public const string ContentManagerLiteEnabled = "contentmanager_lite_enabled";
    public const string CredentialsEnabled = "credentials_enabled";
    /// <summary>
    /// These three values carry a preview3 prefix that their constant names drop; the string value,
    /// not the name, is the key that gets matched.
    /// </summary>
    public const string ChangesetsEnabled = "preview3_changesets_enabled";
    public const string ContentEnabled = "preview3_content_enabled";
    public const string PackagesEnabled = "preview3_packages_enabled";
    public const string WebhooksEnabled = "webhooks_enabled";

    /// <summary>
    /// All api_v1 values share that prefix; ApiV1Enabled alone has no further segment after it.
    /// </summary>
    public const string ApiAccessRightsEnabled = "api_v1_access_rights_enabled";
    public const string ApiApprovalDefinitionsEnabled = "api_v1_approval_definitions_enabled";
    public const string ApiV1Enabled = "api_v1_enabled";
    public const string ApiApplicationsEnabled = "api_v1_applications_enabled";
    public const string ExtensibilityEnabled = "ui_extensibility_enabled";
    public const string SmoothRebuildEnabled = "smooth_rebuild_enabled";
    public const string GlobalFallbackLanguagesEnabled = "global_fallback_languages_enabled";
}
