/*
 * Stands in for the host's API: EPiServer.Applications, the applications (sites) the host serves,
 * their hosts (host names with a role, scheme and language) and how content maps to them.
 */
using System.Globalization;
using EPiServer.Core;

namespace EPiServer.Applications;

public abstract class Application(string name)
{
    public string Name { get; } = name;

    public bool Equals(Application? other, IEqualityComparer<Application> comparer) => comparer.Equals(this, other);
}

public sealed class ApplicationComparer : IEqualityComparer<Application>
{
    /// <summary>Applications are equal when their names are, ignoring case.</summary>
    public static ApplicationComparer NameOnly { get; } = new();

    public bool Equals(Application? x, Application? y) =>
        ReferenceEquals(x, y) || (x is not null && y is not null && string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));

    public int GetHashCode(Application obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name);
}

/// <summary>An application reached through host names.</summary>
public interface IRoutableApplication
{
    /// <summary>The application's address: its primary host's URL.</summary>
    Uri? Url { get; }

    IEnumerable<ApplicationHost> Hosts { get; }

    /// <summary>The hosts for <paramref name="language"/> (all hosts for null); with <paramref name="fallbackToAll"/>, all hosts when none is for that language.</summary>
    IEnumerable<ApplicationHost> GetHosts(CultureInfo? language, bool fallbackToAll);

    ApplicationHost? GetPrimaryHost(CultureInfo? language);
}

/// <summary>A site served by this process.</summary>
public class InProcessWebsite(string name) : Application(name), IRoutableApplication
{
    public IEnumerable<ApplicationHost> Hosts { get; set; } = [];

    public Uri? Url => GetPrimaryHost(null)?.Url;

    public IEnumerable<ApplicationHost> GetHosts(CultureInfo? language, bool fallbackToAll)
    {
        var hosts = language is null ? Hosts.ToList() : Hosts.Where(h => Equals(h.Language, language)).ToList();
        return hosts.Count == 0 && fallbackToAll ? Hosts : hosts;
    }

    public ApplicationHost? GetPrimaryHost(CultureInfo? language) =>
        GetHosts(language, false).FirstOfType(ApplicationHostType.Primary)
        ?? (language is null ? null : Hosts.FirstOfType(ApplicationHostType.Primary));
}

public enum ApplicationHostType
{
    Undefined,
    Primary,
    Media
}

public enum UrlScheme
{
    Undefined,
    Http,
    Https
}

public class ApplicationHost(string name)
{
    /// <summary>Host name with an optional port, such as "example.com:8080".</summary>
    public string Name { get; } = name;

    public ApplicationHostType Type { get; set; }

    public UrlScheme PreferredUrlScheme { get; set; }

    /// <summary>The language the host serves; null for all.</summary>
    public CultureInfo? Language { get; set; }

    public Uri? Url => Uri.TryCreate($"{(PreferredUrlScheme == UrlScheme.Https ? "https" : "http")}://{Name}/", UriKind.Absolute, out var url) ? url : null;
}

public static class ApplicationHostExtensions
{
    public static ApplicationHost? FirstOfType(this IEnumerable<ApplicationHost> hosts, ApplicationHostType type) =>
        hosts.FirstOrDefault(h => h.Type == type);
}

public interface IApplicationResolver
{
    /// <summary>The application that holds the content; with <paramref name="fallbackToDefault"/>, the default application when none does.</summary>
    ValueTask<Application?> GetByContentAsync(ContentReference contentLink, bool fallbackToDefault, CancellationToken cancellationToken);

    Application? GetByContent(ContentReference contentLink, bool fallbackToDefault);

    /// <summary>The application of the current request.</summary>
    Application? GetByContext();
}

public interface IApplicationRepository
{
    Task<Application?> GetDefaultAsync();
}
