/*
 * Stands in for the host's API: EPiServer.Core loader options (how content is loaded: which
 * language, with or without fallback), the published-state check and the host's exception type.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace EPiServer.Core;

public abstract class LoaderOption
{
}

/// <summary>Options given to the content loader, at most one of each kind.</summary>
public class LoaderOptions : Collection<LoaderOption>
{
    public T? Get<T>() where T : LoaderOption => this.OfType<T>().LastOrDefault();

    /// <summary>Adds the option, replacing any option of the same kind.</summary>
    public void Add<T>(T option) where T : LoaderOption
    {
        foreach (var existing in this.OfType<T>().ToList()) Remove(existing);
        base.Add(option);
    }
}

public enum LanguageBehaviour
{
    /// <summary>Only the given language.</summary>
    Strict,
    /// <summary>The given language, else its fallback languages.</summary>
    Fallback,
    /// <summary>The given language, else its fallbacks, else the master language.</summary>
    FallbackWithMaster,
    /// <summary>The master language of the content.</summary>
    MasterLanguage,
}

public class LanguageLoaderOption : LoaderOption
{
    public CultureInfo? Language { get; init; }
    public LanguageBehaviour FallbackBehaviour { get; init; }

    public static LanguageLoaderOption MasterLanguage() => new() { FallbackBehaviour = LanguageBehaviour.MasterLanguage };
    public static LanguageLoaderOption Fallback(CultureInfo? language = null) => new() { Language = language, FallbackBehaviour = LanguageBehaviour.Fallback };
    public static LanguageLoaderOption FallbackWithMaster(CultureInfo? language = null) => new() { Language = language, FallbackBehaviour = LanguageBehaviour.FallbackWithMaster };
}

[Flags]
public enum PublishedStateCondition
{
    None = 0,
    IgnoreStartPublish = 1,
    IgnoreStopPublish = 2,
}

public interface IPublishedStateAssessor
{
    bool IsPublished(IContent content, PublishedStateCondition condition);
}

public class EPiServerException(string message) : Exception(message)
{
}
