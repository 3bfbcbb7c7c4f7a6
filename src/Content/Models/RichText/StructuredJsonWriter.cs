/*
 * Parses the combined fragments as HTML and writes the structured tree in one forward pass,
 * without building the tree in memory. DocumentWriter keeps two pieces of walk state. The first is
 * a counter per formatting name, which turns formatting elements into flags on the text leaves
 * inside them. The second is the count of open objects, which is checked against the depth bound
 * before each non-formatting element opens. GetNestingDepth replays the same counting without
 * writing, so it can report how deep a rejected document went.
 */
using EPiServer.Core.Html.StringParsing;
using EPiServer.HtmlParsing;
using Dalnonix.Graph.Cms.Content.Mapping;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

/// <summary>
/// Writes the structured view of a rich-text property's HTML: elements map to
/// <c>type</c>-objects with their attributes and a <c>children</c> array, text leaves carry
/// their <c>text</c> with a flag for every open formatting element, <c>style</c> splits into
/// lowercase properties, and content links resolve to <c>url</c>, <c>internal</c> and
/// <c>base</c>. Stateless apart from the link matcher: per-write state lives in a
/// per-instance walk.
/// </summary>
internal class StructuredJsonWriter
{
    public const string RichTextType = "richText";
    /// <summary>
    /// All three walks share these parser options, so depth counting and link listing see the same
    /// fragments as the document writer.
    /// </summary>
    private const ParserOptions HtmlParserOptions = (ParserOptions)93;

    private const string TypeKey = "type";
    private const string ChildrenKey = "children";
    private const string TextKey = "text";

    /// <summary>
    /// Distinct format names in ordinal order. A format's position here is its counter slot in
    /// DocumentWriter, and it fixes the order of flags on text leaves. Elements that map to the
    /// same format share one slot.
    /// </summary>
    private static readonly string[] Formats
        = ElementMappings.FormattingElements.Values.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToArray();

    private readonly ILinkAttributeMatch _linkAttributeMatcher;

    public StructuredJsonWriter(ILinkAttributeMatch linkAttributeMatcher)
    {
        _linkAttributeMatcher = linkAttributeMatcher;
    }

    /// <summary>
    /// The empty document for blank source values; also the converter's fallback when a
    /// rich-text property carries no structured-JSON settings.
    /// </summary>
    public static void WriteEmpty(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteString(TypeKey, RichTextType);
        writer.WritePropertyName(ChildrenKey);
        writer.WriteStartArray();
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes the structured document into <paramref name="writer"/>, returning
    /// <see langword="false"/> when open nesting would exceed <paramref name="maxDepth"/>;
    /// the caller then discards the partial document instead of throwing.
    /// </summary>
    public bool TryWrite(ResolvedRichText richText, Utf8JsonWriter writer, int maxDepth)
    {
        return new DocumentWriter(this, richText, writer, maxDepth).Write();
    }

    /// <summary>
    /// The structured view's peak open nesting over the whole document, ignoring
    /// formatting elements.
    /// </summary>
    public static int GetNestingDepth(ResolvedRichText richText)
    {
        // Depth 1 is the root object. An opening non-formatting element counts toward max even
        // when it is self-closing, which matches the writer's check before it opens an element.
        // Example: <p><br/></p> gives p: max 2, depth 2; br: max 3, depth stays 2; /p: depth 1.
        // The result is 3, which a maxDepth of 2 rejects at br.
        int depth = 1, max = 1;
        foreach (var fragment in new HtmlStreamReader(richText.CreateReader(), HtmlParserOptions))
        {
            if (fragment.FragmentType == HtmlFragmentType.ElementBegin && !IsFormattingElement(fragment.Name))
            {
                max = Math.Max(max, depth + 1);
                if (!fragment.IsEmpty)
                {
                    depth++;
                }
            }
            else if (fragment.FragmentType == HtmlFragmentType.ElementEnd && !IsFormattingElement(fragment.Name) && depth > 1)
            {
                depth--;
            }
        }

        return max;
    }

    /// <summary>
    /// The decoded values of every link attribute in <paramref name="html"/>, the same
    /// values the structured walk looks up with <see cref="ResolvedRichText.TryGetLink"/>.
    /// <c>null</c> values are skipped.
    /// </summary>
    public IEnumerable<string> GetLinkValues(TextReader html)
    {
        foreach (var fragment in new HtmlStreamReader(html, HtmlParserOptions))
        {
            // Only opening tags carry attributes to check. End tags and text are skipped.
            if (fragment is not ElementFragment element || fragment.FragmentType != HtmlFragmentType.ElementBegin)
            {
                continue;
            }

            foreach (var attribute in element.Attributes)
            {
                if (_linkAttributeMatcher.IsLinkAttribute(element, attribute)
                    && WebUtility.HtmlDecode(attribute.UnquotedValue) is { } decodedValue)
                {
                    yield return decodedValue;
                }
            }
        }
    }

    private static bool IsFormattingElement(string name) => ElementMappings.FormattingElements.ContainsKey(name);

    /// <summary>
    /// Maps the element to its format name, then to that name's slot in Formats. For a
    /// non-formatting element the index is -1 and the result is false.
    /// </summary>
    private static bool TryGetFormatIndex(string name, out int index) =>
        (index = ElementMappings.FormattingElements.TryGetValue(name, out var format) ? Array.IndexOf(Formats, format) : -1) >= 0;

    /// <summary>
    /// Splits a <c>style</c> value into lowercase properties; every <c>text-{property}</c>
    /// also fills <c>{property}</c>. The first value per name wins. Declarations with an
    /// empty name or value, or a name starting with a hyphen, are dropped.
    /// </summary>
    private static void AddStyleAttributes(Dictionary<string, string> attributes, string htmlStyleAttribute)
    {
        var declarations = htmlStyleAttribute.AsSpan();
        while (!declarations.IsEmpty)
        {
            // Each pass takes the text up to the next semicolon. A trailing semicolon leaves
            // nothing, which ends the loop.
            var separator = declarations.IndexOf(';');
            var declaration = separator < 0 ? declarations : declarations[..separator];
            declarations = separator < 0 ? default : declarations[(separator + 1)..];

            var colon = declaration.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }

            var name = declaration[..colon].Trim();
            var value = declaration[(colon + 1)..].Trim();
            // Example: "Text-Align: center; --x: 1; color:" adds text-align and align as center.
            // It drops --x for its leading hyphen and color for its empty value.
            if (name.IsEmpty || value.IsEmpty || name[0] == '-')
            {
                continue;
            }

            // TryAdd keeps any name already present, including one set by an earlier attribute of
            // the same element. Style properties also win over later attributes with the same
            // name.
            attributes.TryAdd(name.ToString().ToLowerInvariant(), value.ToString());
            if (name.StartsWith("text-", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the five-character text- prefix, so text-align also fills align unless
                // align already has a value.
                attributes.TryAdd(name[5..].ToString().ToLowerInvariant(), value.ToString());
            }
        }
    }

    /// <summary>
    /// A single forward walk over the <see cref="HtmlStreamReader"/> fragments that writes
    /// the structured document as it goes.
    /// </summary>
    private sealed class DocumentWriter
    {
        private readonly StructuredJsonWriter owner;
        private readonly ResolvedRichText richText;
        private readonly Utf8JsonWriter writer;
        /// <summary>
        /// One counter per entry of Formats, holding how many elements of that format are open. A
        /// leaf gets that format's flag while its counter is above zero.
        /// </summary>
        private readonly int[] _formats;
        /// <summary>
        /// Reused for every element and cleared before each fill, so it only ever holds one
        /// element's attributes.
        /// </summary>
        private readonly Dictionary<string, string> _attributes;
        private readonly int maxDepth;
        /// <summary>
        /// Number of objects whose children array is still open, the root included. It is compared
        /// against maxDepth.
        /// </summary>
        private int _open;

        public DocumentWriter(StructuredJsonWriter owner, ResolvedRichText richText, Utf8JsonWriter writer, int maxDepth)
        {
            this.owner = owner;
            this.richText = richText;
            this.writer = writer;
            this.maxDepth = maxDepth;
            _formats = new int[Formats.Length];
            _attributes = new Dictionary<string, string>();
        }

        public bool Write()
        {
            writer.WriteStartObject();
            writer.WriteString(TypeKey, RichTextType);
            writer.WritePropertyName(ChildrenKey);
            writer.WriteStartArray();
            // The root object and its children array count as the first open level.
            _open = 1;

            foreach (var fragment in new HtmlStreamReader(richText.CreateReader(), HtmlParserOptions))
            {
                switch (fragment.FragmentType)
                {
                    // Text that is only a line break is dropped. All other text, whitespace
                    // included, becomes a leaf.
                    case HtmlFragmentType.Text when fragment.Value is not ("\n" or "\r\n"):
                        WriteTextNode(fragment.Value);
                        break;
                    case HtmlFragmentType.ElementBegin:
                        if (TryGetFormatIndex(fragment.Name, out var begin))
                        {
                            // Formatting elements write nothing and only raise their counter.
                            // Nested tags of the same format each need an end tag before the flag
                            // clears.
                            ++_formats[begin];
                        }
                        else
                        {
                            // An element may not be opened beyond the depth bound.
                            if (_open + 1 > maxDepth)
                            {
                                return false;
                            }

                            // FillAttributes runs first because it fills _attributes and also
                            // returns the mapped type that the start object needs.
                            WriteElementStart(FillAttributes((ElementFragment)fragment));
                            // A self-closing element has no end fragment: close it right away
                            // with an empty text child.
                            if (fragment.IsEmpty)
                            {
                                WriteTextNode(string.Empty);
                                WriteElementEnd();
                            }
                            else
                            {
                                ++_open;
                            }
                        }

                        break;
                    case HtmlFragmentType.ElementEnd:
                        if (TryGetFormatIndex(fragment.Name, out var end))
                        {
                            // An end tag with no matching open tag leaves the counter at zero
                            // instead of making it negative.
                            if (_formats[end] > 0)
                            {
                                --_formats[end];
                            }
                        }
                        else if (_open > 1)
                        {
                            --_open;
                            WriteElementEnd();
                        }

                        break;
                }
            }

            // Close any elements still open, and the root.
            while (_open > 0)
            {
                // Elements the HTML left open are closed as if their end tags were present, so a
                // true result always means a complete document.
                WriteElementEnd();
                --_open;
            }

            return true;
        }

        /// <summary>
        /// Collects the element's attributes (renamed by its mapping, with <c>style</c> split
        /// and link values resolved) and returns the mapped element name.
        /// </summary>
        private string FillAttributes(ElementFragment fragment)
        {
            _attributes.Clear();
            // Elements without a mapping keep their own name and their own attribute names.
            ElementMappings.Mappings.TryGetValue(fragment.Name, out var mapping);

            foreach (var attribute in fragment.Attributes)
            {
                var name = mapping is not null && mapping.AttributeMappings.TryGetValue(attribute.Name, out var mapped)
                    ? mapped
                    : attribute.Name;
                var value = attribute.UnquotedValue;

                // The check uses the mapped name, so a renamed attribute is split only if its new
                // name is style.
                if ("style".Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    AddStyleAttributes(_attributes, value);

                    continue;
                }

                // A link attribute produces url, and the value stored under the attribute's own
                // name becomes that same url. Example: a resolved href writes url and href as the
                // default URL, plus internal and base when present. An unresolved href writes both
                // as the HTML-decoded text.
                if (owner._linkAttributeMatcher.IsLinkAttribute(fragment, attribute))
                {
                    var decodedValue = WebUtility.HtmlDecode(value);
                    if (decodedValue is not null && richText.TryGetLink(decodedValue, out var urls))
                    {
                        if (urls.Internal is not null)
                        {
                            // Assigned with the indexer. When one element has several link
                            // attributes, the last one overwrites url, and also internal and base
                            // where it has them.
                            _attributes["internal"] = urls.Internal.ToString()!;
                        }

                        _attributes["url"] = value = urls.Default ?? string.Empty;
                        if (!string.IsNullOrEmpty(urls.Base))
                        {
                            _attributes["base"] = urls.Base;
                        }
                    }
                    else
                    {
                        _attributes["url"] = value = decodedValue ?? string.Empty;
                    }
                }

                // For duplicate names after mapping, the first value stays. A later attribute
                // therefore cannot replace style properties or link results of the same name that
                // were set earlier.
                _attributes.TryAdd(name, value);
            }

            return mapping?.MappedName ?? fragment.Name;
        }

        private void WriteElementStart(string type)
        {
            writer.WriteStartObject();
            writer.WriteString(TypeKey, type);
            foreach (var (name, value) in _attributes)
            {
                // An attribute named type in any case is written as _type, keeping its case, so it
                // cannot clash with the element's own type key.
                writer.WritePropertyName(name.Equals(TypeKey, StringComparison.OrdinalIgnoreCase) ? "_" + name : name);
                ResolvedRichText.WriteString(writer, value);
            }

            writer.WritePropertyName(ChildrenKey);
            writer.WriteStartArray();
        }

        private void WriteElementEnd()
        {
            // Closes the children array and then the object, undoing both opens made by
            // WriteElementStart.
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes a text leaf: the text under <c>text</c> plus a <c>true</c> flag for every
        /// formatting element currently open, in format order.
        /// </summary>
        private void WriteTextNode(string text)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(TextKey);
            // Written through WriteString, so long text is streamed in segments.
            ResolvedRichText.WriteString(writer, text);
            for (var i = 0; i < _formats.Length; i++)
            {
                if (_formats[i] > 0)
                {
                    // Flags appear in Formats order, not in the order the tags were opened.
                    writer.WriteBoolean(Formats[i], true);
                }
            }

            writer.WriteEndObject();
        }
    }
}
