/*
 * Stands in for the host's API: EPiServer.Core.XhtmlString, rich text kept as HTML and split into
 * fragments: link attribute values (href, src) become UrlFragments, elements carrying
 * data-contentlink become ContentFragments, everything else StaticFragments.
 */
using EPiServer.Core.Html.StringParsing;
using EPiServer.HtmlParsing;

namespace EPiServer.Core;

public class XhtmlString
{
    /// <summary>
    /// Only href and src count as link attributes in this stub; EPiServer decides which attributes
    /// hold links through its ILinkAttributeMatch service, which this parser never asks.
    /// </summary>
    private static readonly HashSet<string> LinkAttributes = ["href", "src"];
    private readonly string _html;

    public XhtmlString(string? html)
    {
        _html = html ?? string.Empty;
        Fragments = Parse(_html);
    }

    public StringFragmentCollection Fragments { get; }

    public bool IsEmpty => string.IsNullOrWhiteSpace(_html);

    public override string ToString() => _html;

    private static StringFragmentCollection Parse(string html)
    {
        var fragments = new List<IStringFragment>();
        var copied = 0;
        void CopyStatic(int end)
        {
            if (end > copied) fragments.Add(new StaticFragment(html[copied..end]));
            copied = Math.Max(copied, end);
        }

        var depth = 0;
        string? contentElement = null;
        ContentReference contentLink = ContentReference.EmptyReference;
        var contentStart = 0;
        foreach (var fragment in new HtmlStreamReader(html, ParserOptions.None))
        {
            if (contentElement is not null)
            {
                if (fragment.Name != contentElement || fragment.IsEmpty) continue;
                if (fragment.FragmentType == HtmlFragmentType.ElementBegin) depth++;
                else if (fragment.FragmentType == HtmlFragmentType.ElementEnd && --depth == 0)
                {
                    var end = fragment.Start + fragment.Length;
                    fragments.Add(new ContentFragment(contentLink, html[contentStart..end]));
                    copied = end;
                    contentElement = null;
                }

                continue;
            }

            if (fragment is not ElementFragment element) continue;
            var link = element.Attributes.FirstOrDefault(a => a.Name == ContentFragment.ContentLinkAttributeName);
            if (link is not null && !element.IsEmpty)
            {
                CopyStatic(element.Start);
                contentElement = element.Name;
                depth = 1;
                contentStart = element.Start;
                contentLink = ContentReference.TryParse(link.UnquotedValue, out var parsed) ? parsed : ContentReference.EmptyReference;
                continue;
            }

            foreach (var attribute in element.Attributes)
            {
                if (attribute.ValueStart < 0 || attribute.UnquotedValue.Length == 0 || !LinkAttributes.Contains(attribute.Name)) continue;
                CopyStatic(attribute.ValueStart);
                fragments.Add(new UrlFragment(attribute.UnquotedValue));
                copied = attribute.ValueStart + attribute.UnquotedValue.Length;
            }
        }

        if (contentElement is not null) fragments.Add(new ContentFragment(contentLink, html[contentStart..]));
        else CopyStatic(html.Length);
        return new StringFragmentCollection(fragments);
    }
}
