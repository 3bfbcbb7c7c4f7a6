/*
 * Escape returns empty, or short and clean, input directly. Otherwise it walks the characters,
 * maps each through GetEscape, and appends it under a budget counted in output characters, so an
 * escape uses its full length. When the next token would exceed the budget, the output ends with
 * the truncation marker.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dalnonix.Cms.Logging;

/// <summary>
/// Escapes control characters (and the Unicode line/paragraph separators) in a value before it
/// is interpolated into a log message, replacing them with escape sequences. This stops
/// callers that log attacker-controllable input (request paths, header values, query strings) from
/// injecting forged log entries or terminal escape sequences. Other characters — including printable
/// non-ASCII text — are left untouched. Null input passes through as null; input containing no escapes
/// is returned unchanged without allocating.
///
/// The value is also length-capped (<see cref="DefaultMaxLength"/>) so an unusually large input
/// cannot bloat the log entry. Normal inputs are unaffected.
/// </summary>
internal static class LogSanitizer
{
    /// <summary>Default escaped-output budget when the caller does not specify one.</summary>
    internal const int DefaultMaxLength = 1024;

    /// <summary>Appended to the escaped output when it is cut off at the length cap.</summary>
    internal const string TruncationMarker = "…[truncated]";

    /// <summary>
    /// These separators are not reported by char.IsControl, so they are listed explicitly both in
    /// the search set and in GetEscape.
    /// </summary>
    private const char LineSeparator = '\u2028';
    private const char ParagraphSeparator = '\u2029';

    // Every ASCII control char (0x00–0x1F, covering CR/LF/TAB), DEL, the C1 controls (0x80–0x9F) and the
    // Unicode line/paragraph separators — the characters that need escaping. SearchValues.Create picks an
    // optimized searcher, making the no-escape fast path a vectorised single pass.
    private static readonly SearchValues<char> CharactersToEscape = SearchValues.Create(
        [
            .. Enumerable.Range(0, 32).Select(i => (char)i),
            .. Enumerable.Range(0x7F, 0x21).Select(i => (char)i),
            LineSeparator,
            ParagraphSeparator
        ]);

    /// <summary>
    /// The marker is added on top of maxLength, so output can reach maxLength plus the marker
    /// length. With a maxLength of zero or less, any non-empty value comes back as the marker
    /// alone.
    /// </summary>
    public static string? Escape(string? value, int maxLength = DefaultMaxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Fast path: a short value with nothing to escape is returned as-is, allocating nothing.
        if (value.Length <= maxLength && !value.AsSpan().ContainsAny(CharactersToEscape))
        {
            return value;
        }

        // Build the escaped result under an output budget. Once appending the next token would push the
        // output past maxLength, stop and mark that the input was truncated.
        var result = new StringBuilder(Math.Min(value.Length, maxLength) + TruncationMarker.Length);

        // A surrogate pair is copied through as a unit (counted as 2) so the length cap never splits it.
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            var escape = GetEscape(c);
            // An unpaired surrogate is not a pair, so it is copied as a single character.
            var isSurrogatePair = char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]);
            var tokenLength = escape?.Length ?? (isSurrogatePair ? 2 : 1);

            // For example, with maxLength 5 and "abcd\n", "abcd" fills 4 characters, "\n" needs 2
            // more, 6 exceeds 5, and the result is "abcd…[truncated]".
            if (result.Length + tokenLength > maxLength)
            {
                return result.Append(TruncationMarker).ToString();
            }

            if (escape is not null)
            {
                result.Append(escape);
            }
            else if (isSurrogatePair)
            {
                // ++i consumes the low surrogate so the loop does not visit it again.
                result.Append(c).Append(value[++i]);
            }
            else
            {
                result.Append(c);
            }
        }

        return result.ToString();
    }

    // Named escapes for the common whitespace control characters; any other control character, DEL, or
    // Unicode line/paragraph separator is rendered as a \u escape. Returns null for everything else.
    private static string? GetEscape(char c) => c switch
    {
        '\r' => @"\r",
        '\n' => @"\n",
        '\t' => @"\t",
        _ when char.IsControl(c) || c == LineSeparator || c == ParagraphSeparator => @"\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture),
        _ => null
    };
}
