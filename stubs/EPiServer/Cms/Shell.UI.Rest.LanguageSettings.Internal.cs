/*
 * Stands in for the host's API: EPiServer.Cms.Shell.UI.Rest.LanguageSettings.Internal, the global
 * fallback-language settings an administrator edits and saves.
 */
using EPiServer.DataAbstraction;

namespace EPiServer.Cms.Shell.UI.Rest.LanguageSettings.Internal;

public interface IGlobalFallbackLanguageRepository
{
    /// <summary>Saves the pending fallback languages.</summary>
    Task SaveAsync(CancellationToken cancellationToken = default);

    GlobalLanguageFallbackStatus GetFallbackLanguagesStatus();

    /// <summary>Drops the pending changes.</summary>
    void ResetFallbackLanguages();
}

/// <summary>The languages whose fallback settings are changed but not saved yet.</summary>
public record GlobalLanguageFallbackStatus(IEnumerable<LanguageBranch> PendingLanguages);
