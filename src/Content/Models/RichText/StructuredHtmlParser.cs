/*
 * Turns an HTML string into a tree of element and text nodes rooted at a richText node. ParseAsync
 * walks the tokenized fragments once, using a stack whose top is the current parent and a counter
 * map of open formatting tags. Formatting tags produce no nodes; they mark the text created while
 * they are open. CreateElementAsync builds every other element, renaming it and its attributes by
 * the mappings, splitting style into separate attributes and resolving link attributes to public
 * URLs. A div that carries the content GUID attribute becomes a content node describing an
 * embedded block instead.
 */
using System.Globalization;
using System.Net;
using EPiServer;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.HtmlParsing;
using Dalnonix.Graph.Cms.Content.Mapping;
using Dalnonix.Graph.Cms.ContentTypes;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

/// <summary>
/// Takes HTML in and outputs it to a structured preview model
/// </summary>
internal class StructuredHtmlParser
{
	private readonly ILinkAttributeMatch _linkAttributeMatcher;
	private readonly PublicUrlResolver _urlResolver;
	private readonly IContentLoader _contentLoader;
	private readonly MappedContentTypeRepository _contentTypeRepository;
	/// <summary>
	/// Text fragments equal to one of these line breaks are skipped rather than added as text
	/// nodes.
	/// </summary>
	private readonly HashSet<string> _newLines;
	private readonly string _embeddedBlockContentGuidAttribute;


	public StructuredHtmlParser(ILinkAttributeMatch linkAttributeMatcher, PublicUrlResolver urlResolver, IContentLoader contentLoader, MappedContentTypeRepository contentTypeRepository)
	{
		_linkAttributeMatcher = linkAttributeMatcher;
		_urlResolver = urlResolver;
		_contentLoader = contentLoader;
		_contentTypeRepository = contentTypeRepository;
		_newLines = new HashSet<string>(["\n", "\r\n"]);
		_embeddedBlockContentGuidAttribute = "data-contentguid";
	}


	public ValueTask<StructuredElementNode> ParseAsync(string html, CancellationToken cancellationToken = default)
	{
		// The empty language later reaches CultureInfo.GetCultureInfo when an embedded block is
		// loaded, where it names the invariant culture.
		return this.ParseAsync(html, string.Empty, cancellationToken);
	}


	public async ValueTask<StructuredElementNode> ParseAsync(string html, string language, CancellationToken cancellationToken = default)
	{
		StructuredElementNode root = StructuredElementNode.EmptyRichText();

		// Null or empty input returns a richText root with no children.
		if (string.IsNullOrEmpty(html))
		{
			return root;
		}

		var stack = new Stack<StructuredElementNode>();
		// Counts open tags per formatting type, ignoring case; nested tags of the same type raise
		// the count instead of adding a second entry.
		var formats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		stack.Push(root);
        var reader = new HtmlStreamReader(html, (ParserOptions)93);

		foreach (HtmlFragment fragment in reader)
		{
			switch (fragment.FragmentType)
			{
				case HtmlFragmentType.Text:
					// the CoreBuilder trims \n from incoming StructuredHtml. we always incorrectly insert a trailing /n to a text node that has a <br>.
					if (!_newLines.Contains(fragment.Value))
					{
						StructuredTextNode textNode = this.CreateTextNodeElement(formats, fragment.Value);
						StructuredElementNode current = stack.Peek();

						// when the html of an embedded block is tokenized,
						// we check the isContentNode field to determine how the block should be handled
						// in terms of the returned html structure, but at the moment
						// there is only one way to handle the embedded blocks,
						// so we simply look up the content and add the node from the callback here
						// additionally, we prevent a text node from being added to the output here,
						// since that text node was only used to carry the embedded block types
						if (!current.Type.Equals("content", StringComparison.OrdinalIgnoreCase))
						{
							current.Children.Add(textNode);
						}
					}
					break;
				case HtmlFragmentType.Element:
					// Built even for formatting elements, so their attributes are read and their
					// link attributes resolved, though only a non-formatting element's node is
					// kept.
					StructuredElementNode element = await this.CreateElementAsync((ElementFragment)fragment, language, cancellationToken);
					if (ElementMappings.FormattingElements.TryGetValue(fragment.Name, out string formattingType))
					{
						formats[formattingType] = formats.GetValueOrDefault(formattingType, 0) + 1;
					}
					else
					{
						stack.Peek().Children.Add(element);
						// Only elements that are not self-closing become the parent of the
						// fragments that follow; a self-closing element stays a leaf.
						if (!fragment.IsEmpty)
						{
							stack.Push(element);
						}
						else
						{
							// Elements that do not contain a Text element as a child does not get indexed by the Go EPiServer RTF
							element.Children.Add(this.CreateTextNodeElement(formats, string.Empty));
						}
					}
					break;
				case HtmlFragmentType.EndElement:
					// Closing a formatting tag lowers its count: with a count of 2 the first close
					// leaves 1, so text after it stays formatted, and the second close removes the
					// entry. A close with no open entry is ignored.
					if (ElementMappings.FormattingElements.TryGetValue(fragment.Name, out string closingFormat))
					{
						if (formats.TryGetValue(closingFormat, out int formatCount))
						{
							if (formatCount > 1)
							{
								formats[closingFormat] = formatCount - 1;
								break;
							}
							formats.Remove(closingFormat); // Remove format, count drops to 0 or lower
						}
					}
					else
					{
						// Any other end tag ends the current parent, so later fragments return to
						// the level above it.
						if (stack.Count > 1)
						{
							stack.Pop();
						}
					}
					break;
			}
		}

		return root;
	}


	private StructuredTextNode CreateTextNodeElement(Dictionary<string, int> formats, string value)
	{
		var textNode = new StructuredTextNode(value);

		// Only types with a positive count are marked, each set to true and added in key order.
		foreach (KeyValuePair<string, int> formattingItem in formats.Where(f => f.Value > 0).OrderBy(f => f.Key))
		{
			textNode.Formatting.TryAdd(formattingItem.Key, true);
		}

		return textNode;
	}


	private async ValueTask<StructuredElementNode> CreateElementAsync(ElementFragment fragment, string language, CancellationToken cancellationToken)
	{
		if (this.IsEmbeddedBlock(fragment))
		{
			return this.CreateEmbeddedBlockElement(fragment, language);
		}

		ElementMappings.Mappings.TryGetValue(fragment.Name, out ElementMapping? mapping);

		var element = mapping != null ? new StructuredElementNode(mapping.MappedName) : new StructuredElementNode(fragment.Name);

		foreach (AttributeFragment attributeFragment in fragment.Attributes)
		{
			string attributeName;

			// check if attribute has a mapping
			attributeName = mapping?.AttributeMappings.TryGetValue(attributeFragment.Name, out string? mappedAttributeName) is true ? mappedAttributeName : attributeFragment.Name;

			string attributeValue = attributeFragment.UnquotedValue;

			if (attributeName.Equals("style", StringComparison.OrdinalIgnoreCase))
			{
				AddStyleAttributes(element.Attributes, attributeValue);
			}
			else
			{
				if (_linkAttributeMatcher.IsLinkAttribute(fragment, attributeFragment))
				{
					// HtmlStreamReader has already decoded the value, but the ILinkAttributeMatch expects it to be encoded
					IndexedContentUrl? contentResolution = await _urlResolver.ResolveAsync(WebUtility.HtmlDecode(attributeValue), language, cancellationToken);


					if (contentResolution is not null)
					{
						// A resolved link adds internal (when known), url and base attributes.
						// Both url and the original attribute take the resolved default URL, or an
						// empty string when there is none. An unresolved link keeps its original
						// value.
						if (contentResolution.Internal is not null)
						{
							element.Attributes["internal"] = contentResolution.Internal.ToString();
						}

						// HtmlStreamReader will re-encode the value when rendered so this url will work with that
						element.Attributes["url"] = attributeValue = contentResolution.Default ?? string.Empty;

						if (!string.IsNullOrEmpty(contentResolution.Base))
						{
							element.Attributes["base"] = contentResolution.Base;
						}
					}
				}

				// TryAdd keeps the first value per key, so an attribute never overwrites one
				// already set from style or by link resolution.
				element.Attributes.TryAdd(attributeName, attributeValue);
			}
		}

		return element;
	}


	private static void AddStyleAttributes(Dictionary<string, object?> attributes, string htmlStyleAttribute)
	{
		// Example: "color: Red; text-align:center; -x:1; bad" gives color=Red, text-align=center
		// and align=center. The -x entry is skipped for its leading dash and bad for having no
		// colon. Keys are lower-cased, values are kept as written, and the earlier key wins.
		ReadOnlySpan<char> htmlStyleSpan = htmlStyleAttribute.AsSpan();
		while (!htmlStyleSpan.IsEmpty)
		{
			int index = htmlStyleSpan.IndexOf(';');
			ReadOnlySpan<char> style = index < 0 ? htmlStyleSpan : htmlStyleSpan[..index];
			// With no semicolon left, the rest is taken as the last declaration and the loop ends;
			// a trailing semicolon leaves an empty span and also ends it.
			htmlStyleSpan = index < 0 ? default : htmlStyleSpan[(index + 1)..];

			int colonIndex = style.IndexOf(':');
			if (colonIndex < 0)
			{
				continue;
			}

			ReadOnlySpan<char> key = style[..colonIndex].Trim();
			ReadOnlySpan<char> value = style[(colonIndex + 1)..].Trim();
			if (!key.IsEmpty && !value.IsEmpty && key[0] != '-')
			{
				attributes.TryAdd(key.ToString().ToLowerInvariant(), value.ToString());

				// primitive "compatibility" mapping
				if (key.StartsWith("text-".AsSpan(), StringComparison.OrdinalIgnoreCase))
				{
					attributes.TryAdd(key[5..].ToString().ToLowerInvariant(), value.ToString());
				}
			}
		}
	}


	private bool IsEmbeddedBlock(ElementFragment elementFragment)
	{
		if (!"div".Equals(elementFragment.Name, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		// Detection only needs the attribute to be present on a div, in any casing; its value is
		// checked later.
		AttributeFragment? contentFragment = elementFragment.Attributes.FirstOrDefault(a => _embeddedBlockContentGuidAttribute.Equals(a.Name, StringComparison.OrdinalIgnoreCase));

		return contentFragment != null;
	}


	private StructuredElementNode CreateEmbeddedBlockElement(ElementFragment elementFragment, string language)
	{
		// This wrapper represents the block in the structured content by replicating the Visual Editor structure
		var contentNode = new StructuredElementNode("content");

		// find content using the attribute
		string? value = elementFragment.Attributes[_embeddedBlockContentGuidAttribute].UnquotedValue;
		// If the value is not a GUID or no content is found, the node keeps only contentKey and
		// its empty text child.
		if (Guid.TryParse(value, out Guid contentGuid))
		{
			// Loads the block in the requested language, falling back to the master language;
			// contentType is the mapped type's name, or empty when no mapped type exists.
			var contentLoaderOption = LanguageLoaderOption.FallbackWithMaster(CultureInfo.GetCultureInfo(language));
			var loaderOptions = new LoaderOptions();
			loaderOptions.Add(contentLoaderOption);

			if (_contentLoader.TryGet(contentGuid, loaderOptions, out IContent? content))
			{
				contentNode.Attributes["contentType"] = _contentTypeRepository.Get(content.ContentTypeID)?.Name ?? string.Empty;
				contentNode.Attributes["name"] = content.Name;
			}
		}

		// keep the old version of the attribute just in case
		contentNode.Attributes["contentKey"] = value;

		// inner text node must be added even if there is no content in the block
		contentNode.Children.Add(new StructuredTextNode(string.Empty));

		return contentNode;
	}
}
