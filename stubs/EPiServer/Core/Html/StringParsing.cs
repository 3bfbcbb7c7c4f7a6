/*
 * Stands in for the host's API: EPiServer.Core.Html.StringParsing, the fragments an XhtmlString is
 * split into: static markup, link values (href/src) and embedded content elements.
 */
using System.Collections.ObjectModel;
using System.Net;
using EPiServer.HtmlParsing;

namespace EPiServer.Core.Html.StringParsing;

public interface IStringFragment
{
    /// <summary>The fragment's text as it is written into the page.</summary>
    string GetViewFormat();
}

public class StaticFragment(string value) : IStringFragment
{
    public string GetViewFormat() => value;
}

/// <summary>The value of a link attribute (href, src): Url decoded, the view format as written in the markup.</summary>
public class UrlFragment(string markup) : IStringFragment
{
    public string Url { get; } = WebUtility.HtmlDecode(markup);
    public string GetViewFormat() => markup;
}

/// <summary>An element embedding other content, marked with data-contentlink.</summary>
public class ContentFragment(ContentReference contentLink, string markup) : IStringFragment
{
    public const string ContentLinkAttributeName = "data-contentlink";
    public const string ContentDisplayOptionAttributeName = "data-displayoption";

    public ContentReference ContentLink { get; } = contentLink;
    public string GetViewFormat() => markup;
}

public class StringFragmentCollection(IList<IStringFragment> fragments) : ReadOnlyCollection<IStringFragment>(fragments)
{
    /// <summary>The fragments with dynamic parts resolved; the stand-in has none, so the same list.</summary>
    public StringFragmentCollection GetStaticFragments() => this;
}

/// <summary>Tells whether an attribute of an element holds a link.</summary>
public interface ILinkAttributeMatch
{
    bool IsLinkAttribute(ElementFragment element, AttributeFragment attribute);
}
