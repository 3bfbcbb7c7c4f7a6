/*
 * Lookup tables that turn HTML element names into structured node names. Mappings covers elements
 * that become nodes of their own: block elements, links, media and embedded elements. Some of
 * these also rename an attribute, for example href or src to url. FormattingElements covers inline
 * tags that become formatting marks instead of nodes. Both tables and every attribute map ignore
 * case, so P, IMG or HREF match like their lowercase forms, and an element found in neither table
 * has no entry here.
 */
namespace Dalnonix.Graph.Cms.Content.Models.RichText;

internal static class ElementMappings
{
    /// <summary>
    /// Source attribute name for a, link, area, base and embed, all of which rename it to url.
    /// </summary>
    public const string Href = "href";
    /// <summary>
    /// Source attribute name for img, audio, video, source, track, frame, iframe, input, script and
    /// embed; embed is the only element that renames both href and src.
    /// </summary>
    public const string Src = "src";
    /// <summary>
    /// Same text as the node name that img maps to.
    /// </summary>
    public const string Image = "image";
    /// <summary>
    /// Same text as the node name shared by the a and link elements, which both map to one link
    /// node.
    /// </summary>
    public const string Link = "link";
    /// <summary>
    /// Target name for both href and src, so &lt;img SRC="x"&gt; gives an image node whose url
    /// holds x.
    /// </summary>
    public const string Url = "url";
    /// <summary>
    /// Same text as the node name the base element maps to.
    /// </summary>
    public const string Base = "base";
    public const string Internal = "internal";

    /*
     * This maps html element names to custom inline element names
     */
    public static IDictionary<string, ElementMapping> Mappings { get; } = new Dictionary<string, ElementMapping>(StringComparer.OrdinalIgnoreCase)
    {
        // Block elements
        {
            "p", new ElementMapping("paragraph")
        },
        {
            "blockquote", new ElementMapping("quote")
        },
        {
            "h1", new ElementMapping("heading-one")
        },
        {
            "h2", new ElementMapping("heading-two")
        },
        {
            "h3", new ElementMapping("heading-three")
        },
        {
            "h4", new ElementMapping("heading-four")
        },
        {
            "h5", new ElementMapping("heading-five")
        },
        {
            "h6", new ElementMapping("heading-six")
        },
        {
            "li", new ElementMapping("list-item")
        },
        {
            "ol", new ElementMapping("numbered-list")
        },
        {
            "ul", new ElementMapping("bulleted-list")
        },
        {
            "pre", new ElementMapping("code")
        },

        // Link element
        {
            "a", new ElementMapping("link")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Href, Url }
                }
            }
        },
        {
            "link", new ElementMapping("link")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Href, Url }
                }
            }
        },
        {
            "area", new ElementMapping("area")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Href, Url }
                }
            }
        },
        {
            "base", new ElementMapping("base")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Href, Url }
                }
            }
        },

        // Media element
        {
            "embed", new ElementMapping("embed")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Href, Url }, { Src, Url }
                }
            }
        },
        {
            "img", new ElementMapping("image")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Src, Url }
                }
            }
        },
        {
            "audio", new ElementMapping("audio")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Src, Url }
                }
            }
        },
        {
            "video", new ElementMapping("video")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Src, Url }
                }
            }
        },
        {
            "source", new ElementMapping("source")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Src, Url }
                }
            }
        },
        {
            "track", new ElementMapping("track")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Src, Url }
                }
            }
        },

        // Embedded elements
        {
            "frame", new ElementMapping("frame")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Src, Url }
                }
            }
        },
        {
            "iframe", new ElementMapping("iframe")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Src, Url }
                }
            }
        },
        {
            "input", new ElementMapping("input")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Src, Url }
                }
            }
        },
        {
            "script", new ElementMapping("script")
            {
                AttributeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { Src, Url }
                }
            }
        }
    };

    /// <summary>
    /// Several tags collapse into one mark: b and strong both give bold, em and i give italic, and
    /// del and s give strikethrough. The code tag gives a code mark here, while pre in Mappings
    /// gives a code node, so the same name appears both as a node and as a mark.
    /// </summary>
    public static IDictionary<string, string> FormattingElements { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "b", "bold" },
        { "strong", "bold" },
        { "code", "code" },
        { "em", "italic" },
        { "i", "italic" },
        { "u", "underline" },
        { "del", "strikethrough" },
        { "s", "strikethrough" }
    };
}
