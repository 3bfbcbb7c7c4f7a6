/*
 * Stands in for the host's API: EPiServer.DataAbstraction versions and languages: ContentVersion,
 * the version filters, LanguageBranch and ILanguageBranchRepository,
 * and the per-content language settings.
 */
using System.Globalization;
using EPiServer.Core;

namespace EPiServer.DataAbstraction;

public class ContentVersion
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    public string Name { get; set; } = string.Empty;
    public VersionStatus Status { get; set; }
    public string? LanguageBranch { get; set; }
    public string? Variation { get; set; }
    public DateTime Saved { get; set; }
    public bool IsCommonDraft { get; set; }
}

/// <summary>Versions of one content item, optionally limited to some languages.</summary>
public class VersionFilter
{
    public ContentReference? ContentLink { get; set; }
    public IEnumerable<CultureInfo>? Languages { get; set; }
}

/// <summary>Versions of several content items, optionally limited to some statuses.</summary>
public class BatchVersionFilter
{
    public IEnumerable<ContentReference> ContentLinks { get; set; } = [];
    public IEnumerable<VersionStatus>? Statuses { get; set; }
}

public class LanguageBranch
{
    public LanguageBranch(CultureInfo culture) => Culture = culture;

    public CultureInfo Culture { get; }
    public string LanguageID => Culture.Name;
    /// <summary>The language shown when content is missing in this one, if any.</summary>
    public CultureInfo? FallbackCulture { get; set; }
}

public interface ILanguageBranchRepository
{
    IList<LanguageBranch> ListEnabled();
}

/// <summary>The language rules set on a content item (and inherited by its descendants).</summary>
public class ContentLanguageSetting
{
    public string LanguageBranch { get; set; } = string.Empty;
    /// <summary>Languages to show, in order, when content is missing in LanguageBranch.</summary>
    public string[]? LanguageBranchFallback { get; set; }
}

public interface IContentLanguageSettingsHandler
{
    IEnumerable<ContentLanguageSetting>? Get(ContentReference contentLink);
}
