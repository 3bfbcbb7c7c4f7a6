/*
 * Chooses, for each configured language with no published version, a published language to stand
 * in for it. SetAsPublished moves a language from the settings map into the published map. All
 * such calls must finish before GetFallbackLanguages is enumerated, because it lazily reads both
 * maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content;

internal class FallbackLanguageEvaluator
{
    private readonly Dictionary<string, ContentLanguageSetting> _settings;
    private readonly Dictionary<string, ContentReference> _published = new(StringComparer.OrdinalIgnoreCase);

    public FallbackLanguageEvaluator(IEnumerable<ContentLanguageSetting> languageSettings)
    {
        // Null settings map to the shared Empty instance. Keys compare case-insensitively, and a
        // branch listed twice makes ToDictionary throw.
        _settings = languageSettings?.Where(s => !string.IsNullOrEmpty(s.LanguageBranch))
                        .ToDictionary(k => k.LanguageBranch, v => v, StringComparer.OrdinalIgnoreCase)
                    ?? Empty;
    }
    
    private static readonly Dictionary<string, ContentLanguageSetting> Empty = [];

    public bool HasFallbackSettings() => _settings.Count != 0;

    public void SetAsPublished(ContentVersion version)
    {
        // This is a reference check against the shared Empty instance, so nothing is recorded when
        // no settings were given.
        if (_settings == Empty || string.IsNullOrEmpty(version.LanguageBranch))
        {
            return;
        }

        _settings.Remove(version.LanguageBranch);
        _published[version.LanguageBranch] = version.ContentLink;
    }

    public IEnumerable<IndexableContentReference> GetFallbackLanguages()
    {
        foreach (var item in _settings)
        {
            // Fallbacks are tried in their configured order, and only the first published one is
            // returned. For example, sv with [no, en] and only en published yields sv paired with
            // the en link.
            foreach (var language in item.Value.LanguageBranchFallback)
            {
                if (_published.TryGetValue(language, out var content))
                {
                    yield return new IndexableContentReference { FallbackForLanguage = item.Key, ContentReference = content };
                    break;
                }
            }
        }
    }
}
