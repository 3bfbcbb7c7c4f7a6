/*
 * Stands in for the host's API: EPiServer.Framework.Localization.LocalizationService, which looks
 * up translated UI strings by key. The stand-in's UI is in English: it holds the English strings of
 * the language files it is given and answers the fallback (or the key) for any other key.
 */
using System.Collections.Concurrent;
using System.Xml.Linq;

namespace EPiServer.Framework.Localization;

public class LocalizationService
{
    private readonly ConcurrentDictionary<string, string> _strings = new(StringComparer.OrdinalIgnoreCase);

    public static LocalizationService Current { get; set; } = new();

    public string GetString(string resourceKey) => GetString(resourceKey, resourceKey);

    public string GetString(string resourceKey, string fallback) =>
        _strings.TryGetValue(resourceKey, out var value) ? value : fallback;

    /// <summary>
    /// Adds the strings of a language file, &lt;languages&gt;&lt;language id="en"&gt;&lt;a&gt;&lt;b&gt;text&lt;/b&gt;&lt;/a&gt;&lt;/language&gt;&lt;/languages&gt;:
    /// each element without child elements gives its text under the key of its path, here /a/b.
    /// </summary>
    public void AddLanguageFile(Stream file)
    {
        foreach (var language in XDocument.Load(file).Root!.Elements("language").Where(l => (string?)l.Attribute("id") == "en"))
        {
            foreach (var element in language.Descendants().Where(e => !e.HasElements))
            {
                _strings["/" + string.Join('/', element.AncestorsAndSelf().TakeWhile(e => e != language).Reverse().Select(e => e.Name.LocalName))] = element.Value.Trim();
            }
        }
    }
}
