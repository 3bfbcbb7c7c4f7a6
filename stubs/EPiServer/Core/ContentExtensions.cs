/*
 * Stands in for the host's API: EPiServer.Core extension methods on content.
 */
namespace EPiServer.Core;

public static class ContentExtensions
{
    /// <summary>The language code of the content, or null when it has no language.</summary>
    public static string? LanguageBranch(this IContent content) => (content as ILocale)?.Language?.Name;
}
