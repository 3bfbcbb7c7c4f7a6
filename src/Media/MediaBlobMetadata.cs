/*
 * Defines the metadata keys written alongside stored media binaries, and validates or converts
 * their values. Tokens and locations are checked against narrow ASCII character sets before they
 * are stored. Dimensions round-trip through FormatDimensions and TryParseDimensions as invariant
 * digits joined by x, with a lone x marking a binary that has no dimensions. TextStates holds the
 * single-letter codes for where extracted text is kept.
 */
using System.Globalization;
using static System.Globalization.NumberStyles;

namespace Dalnonix.Graph.Cms.Media;

/// <summary>
/// The blob metadata keys stored with media binaries, plus the value grammar used to write and read them.
/// </summary>
internal static class MediaBlobMetadata
{
    public const string Version = "optigraph_v";
    public const string Dimensions = "optigraph_dim";
    public const string TextState = "optigraph_t";
    public const string TextType = "optigraph_tt";
    public const string TextLanguage = "optigraph_tl";
    public const string TextLocation = "optigraph_ts";
    public const string Text = "optigraph_x";
    public const string CurrentVersion = "1";
    public const string NoDimensions = "x";

    /// <summary>Text stored inline must be at most this many chars.</summary>
    public const int InlineTextCap = 4096;

    /// <summary>The longest token <see cref="IsSafeToken"/> accepts.</summary>
    public const int MaxTokenLength = 100;

    /// <summary>
    /// A value such as a mime type or file extension: non-empty, at most <see cref="MaxTokenLength"/> chars,
    /// made of ASCII letters, digits and <c>. - + / _</c> only.
    /// </summary>
    public static bool IsSafeToken(string? value)
    {
        // Null, empty and anything over 100 chars fail before the character scan; for example
        // image/svg+xml passes, while image/svg xml fails on the space.
        if (string.IsNullOrEmpty(value) || value.Length > MaxTokenLength)
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch is not ('.' or '-' or '+' or '/' or '_'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A <see cref="TextLocation"/> value: anything non-empty made of printable ASCII, with no spaces or control characters.</summary>
    public static bool IsSafeLocation(string? value)
        => !string.IsNullOrEmpty(value) && value.All(ch => ch is > ' ' and <= '~');

    /// <summary>Formats a dimensions value: <c>&lt;width&gt;x&lt;height&gt;</c> with invariant digits.</summary>
    public static string FormatDimensions(int width, int height)
        => string.Create(CultureInfo.InvariantCulture, $"{width}x{height}");

    /// <summary>
    /// Parses a dimensions value: either <c>x</c> (no dimensions) or <c>&lt;width&gt;x&lt;height&gt;</c>, invariant digits only.
    /// Returns false for anything else.
    /// </summary>
    public static bool TryParseDimensions(string? value, out int? width, out int? height)
    {
        width = null;
        height = null;

        if (value is null)
        {
            return false;
        }

        // The lone x is checked first, so it succeeds with both outputs left null, which callers
        // can tell apart from a false return.
        if (value == NoDimensions)
        {
            return true;
        }

        // The first x splits the value; requiring it past index 0 rejects an empty width, and
        // NumberStyles.None rejects signs and whitespace. For 640x480 the split is at 3, giving
        // 640 and 480; 10x20x30 fails because 20x30 does not parse, and 10x fails on the empty
        // height.
        var separator = value.IndexOf('x', StringComparison.Ordinal);

        if (separator > 0
            && int.TryParse(value.AsSpan(0, separator), None, CultureInfo.InvariantCulture, out var width_)
            && int.TryParse(value.AsSpan(separator + 1), None, CultureInfo.InvariantCulture, out var height_))
        {
            width = width_;
            height = height_;
            return true;
        }

        return false;
    }

    internal static class TextStates
    {
        /// <summary>The extracted text is stored inline in the blob metadata.</summary>
        public const string Inline = "i";

        /// <summary>The extracted text is stored in a sidecar document.</summary>
        public const string Sidecar = "s";

        /// <summary>Extraction found no text.</summary>
        public const string None = "n";

        /// <summary>Text was not evaluated.</summary>
        public const string Missing = "m";
    }
}
