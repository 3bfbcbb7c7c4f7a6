/*
 * Stands in for the host's API: EPiServer.Framework.Localization.LocalizationService, which looks
 * up translated UI strings by key. The stand-in holds the strings it is given and answers the
 * fallback (or the key) for any other key.
 */
namespace EPiServer.Framework.Localization;

public class LocalizationService(IReadOnlyDictionary<string, string>? strings = null)
{
    private readonly IReadOnlyDictionary<string, string> _strings = strings ?? new Dictionary<string, string>();

    public static LocalizationService Current { get; set; } = new();

    public string GetString(string resourceKey) => GetString(resourceKey, resourceKey);

    public string GetString(string resourceKey, string fallback) =>
        _strings.TryGetValue(resourceKey, out var value) ? value : fallback;
}
