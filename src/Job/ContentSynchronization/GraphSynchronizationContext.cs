/*
 * Caches the enabled languages and language branches for one synchronization run, so each set is
 * computed at most once and later steps can reuse it.
 */
using Dalnonix.Graph.Cms.Extensions;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using Dalnonix.Graph.Cms.Client.Models;

namespace Dalnonix.Graph.Cms.Job.ContentSynchronization;

internal class GraphSynchronizationContext
{
    public HashSet<string>? EnabledLanguages { get; private set; }

    public void PopulateEnabledLanguages(HashSet<string> enabledLanguages)
    {
        EnabledLanguages = enabledLanguages;
    }

    /// <summary>
    /// The factory runs only while the set is still null. A set stored by PopulateEnabledLanguages
    /// or by an earlier call is returned as is, and an empty set is not null, so it stays cached
    /// too.
    /// </summary>
    public HashSet<string> GetOrPopulateEnabledLanguages(Func<HashSet<string>> factory)
    {
        return EnabledLanguages ?? (EnabledLanguages = factory());
    }

    public HashSet<string>? LanguageBranches { get; private set; }

    public void PopulateLanguageBranches(HashSet<string> languageBranches)
    {
        LanguageBranches = languageBranches;
    }

    /// <summary>
    /// Works like GetOrPopulateEnabledLanguages: the factory runs at most once, unless the set is
    /// replaced through PopulateLanguageBranches.
    /// </summary>
    public HashSet<string> GetOrPopulateLanguageBranches(Func<HashSet<string>> factory)
    {
        return LanguageBranches ?? (LanguageBranches = factory());
    }
}
