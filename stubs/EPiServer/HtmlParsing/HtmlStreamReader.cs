/*
 * Stands in for the host's API: EPiServer.HtmlParsing, a forward-only HTML tokenizer. It yields
 * text (entities decoded), element begin tags (lower-case names, attributes with raw values,
 * IsEmpty for "/>" and void elements), element end tags and comments, each with its source text.
 */
using System.Collections;
using System.Net;

namespace EPiServer.HtmlParsing;

public enum HtmlFragmentType
{
    Text,
    ElementBegin,
    ElementEnd,
    Comment,
}

/// <summary>Parser flags; the stand-in reads every document the same way.</summary>
[Flags]
public enum ParserOptions
{
    None = 0,
}

public class HtmlFragment
{
    internal HtmlFragment(HtmlFragmentType type, string name, string value, int start, int length)
        => (FragmentType, Name, Value, Start, Length) = (type, name, value, start, length);

    public HtmlFragmentType FragmentType { get; }
    public string Name { get; }
    /// <summary>Decoded text of a text fragment; the source text of any other.</summary>
    public string Value { get; }
    public bool IsEmpty { get; internal set; }
    internal int Start { get; }
    internal int Length { get; }
}

public class ElementFragment : HtmlFragment
{
    internal ElementFragment(string name, string source, int start, List<AttributeFragment> attributes)
        : base(HtmlFragmentType.ElementBegin, name, source, start, source.Length) => Attributes = attributes;

    public IReadOnlyList<AttributeFragment> Attributes { get; }
}

public class AttributeFragment
{
    internal AttributeFragment(string name, string unquotedValue, int valueStart)
        => (Name, UnquotedValue, ValueStart) = (name, unquotedValue, valueStart);

    public string Name { get; }
    /// <summary>The value as written, without quotes and not decoded.</summary>
    public string UnquotedValue { get; }
    /// <summary>Offset of the value in the document, -1 when the attribute has no value.</summary>
    internal int ValueStart { get; }
}

public class HtmlStreamReader : IEnumerable<HtmlFragment>
{
    private static readonly HashSet<string> VoidElements =
        ["area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "source", "track", "wbr"];

    private readonly string _html;

    public HtmlStreamReader(TextReader reader, ParserOptions options) => _html = reader.ReadToEnd();
    public HtmlStreamReader(string html, ParserOptions options) => _html = html;

    public IEnumerator<HtmlFragment> GetEnumerator()
    {
        var s = _html;
        var pos = 0;
        while (pos < s.Length)
        {
            var start = pos;
            if (s[pos] == '<' && pos + 1 < s.Length)
            {
                if (string.CompareOrdinal(s, pos, "<!--", 0, 4) == 0)
                {
                    var close = s.IndexOf("-->", pos + 4, StringComparison.Ordinal);
                    pos = close < 0 ? s.Length : close + 3;
                    yield return new HtmlFragment(HtmlFragmentType.Comment, string.Empty, s[start..pos], start, pos - start);
                    continue;
                }

                var isEnd = s[pos + 1] == '/';
                if (isEnd ? pos + 2 < s.Length && char.IsLetter(s[pos + 2]) : char.IsLetter(s[pos + 1]))
                {
                    pos += isEnd ? 2 : 1;
                    var name = ReadName(s, ref pos).ToLowerInvariant();
                    if (isEnd)
                    {
                        var close = s.IndexOf('>', pos);
                        pos = close < 0 ? s.Length : close + 1;
                        yield return new HtmlFragment(HtmlFragmentType.ElementEnd, name, s[start..pos], start, pos - start);
                        continue;
                    }

                    var attributes = ReadAttributes(s, ref pos, out var selfClosing);
                    yield return new ElementFragment(name, s[start..pos], start, attributes) { IsEmpty = selfClosing || VoidElements.Contains(name) };
                    continue;
                }
            }

            var next = s.IndexOf('<', pos + 1);
            pos = next < 0 ? s.Length : next;
            yield return new HtmlFragment(HtmlFragmentType.Text, string.Empty, WebUtility.HtmlDecode(s[start..pos]), start, pos - start);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private static string ReadName(string s, ref int pos)
    {
        var start = pos;
        while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] is not ('>' or '/' or '=')) pos++;
        return s[start..pos];
    }

    private static List<AttributeFragment> ReadAttributes(string s, ref int pos, out bool selfClosing)
    {
        var attributes = new List<AttributeFragment>();
        selfClosing = false;
        while (pos < s.Length)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
            if (pos >= s.Length) break;
            if (s[pos] == '>') { pos++; break; }
            if (s[pos] == '/')
            {
                pos++;
                if (pos < s.Length && s[pos] == '>') { selfClosing = true; pos++; break; }
                continue;
            }

            var name = ReadName(s, ref pos).ToLowerInvariant();
            if (name.Length == 0) { pos++; continue; }
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
            if (pos >= s.Length || s[pos] != '=')
            {
                attributes.Add(new AttributeFragment(name, string.Empty, -1));
                continue;
            }

            pos++;
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
            int valueStart, valueEnd;
            if (pos < s.Length && s[pos] is '"' or '\'')
            {
                var quote = s[pos];
                valueStart = pos + 1;
                valueEnd = s.IndexOf(quote, valueStart);
                if (valueEnd < 0) valueEnd = s.Length;
                pos = Math.Min(valueEnd + 1, s.Length);
            }
            else
            {
                valueStart = pos;
                while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '>') pos++;
                valueEnd = pos;
            }

            attributes.Add(new AttributeFragment(name, s[valueStart..valueEnd], valueStart));
        }

        return attributes;
    }
}
