/*
 * Stands in for the host's API: EPiServer.Cms.Shell, the CMS UI's helpers for showing content
 * types by their translated names.
 */
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;

namespace EPiServer.Cms.Shell;

public static class LocalizationServiceExtensions
{
    /// <summary>The translated name of the content type, else its display name, else its name.</summary>
    public static string GetContentTypeName(this LocalizationService localizationService, ContentType contentType) =>
        localizationService.GetString(
            $"/contenttypes/{contentType.Name.ToLowerInvariant()}/name",
            string.IsNullOrEmpty(contentType.DisplayName) ? contentType.Name : contentType.DisplayName);
}
