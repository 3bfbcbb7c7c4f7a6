/*
 * Holds a property's resolved fragments and its link lookup, and writes long strings to a
 * Utf8JsonWriter in bounded chunks. WritePublicHtml joins every fragment's public HTML into one
 * JSON string by streaming segments and then closing with an empty final segment. WriteString
 * chooses between a null, a single write and that same segmented path. CreateReader exposes the
 * fragments as text for the HTML parser used by the structured writer.
 */
using EPiServer.Core;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.Json;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

/// <summary>
/// The immutable, per-property output of mapping: the resolved fragments and the URLs
/// resolved for each link value. <see cref="Empty"/> is the shared null-input case.
/// </summary>
internal sealed class ResolvedRichText(ResolvedFragment[] fragments, IReadOnlyDictionary<string, IndexedContentUrl> links)
{
    /// <summary>
    /// Maximum number of characters per string segment. A segment can be one shorter so that a
    /// surrogate pair stays whole.
    /// </summary>
    private const int SegmentSize = 4096;

    public static ResolvedRichText Empty { get; } =
        new([], new Dictionary<string, IndexedContentUrl>());

    public bool IsEmpty => fragments.Length == 0;

    /// <remarks>
    /// A content link value starts with <c>~/link/</c> or <c>/link/</c>.
    /// </remarks>
    public static bool MayBeContentLink(string value) =>
        value.StartsWith("~/link/", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("/link/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Resolves a <see cref="WebUtility.HtmlDecode"/>d link value to the URLs resolved for it.</summary>
    public bool TryGetLink(string decodedValue, [NotNullWhen(true)] out IndexedContentUrl? urls) =>
        links.TryGetValue(decodedValue, out urls);

    public TextReader CreateReader() => new FragmentTextReader(fragments);

    /// <summary>
    /// Writes the public HTML of every fragment as one chunked string value, using the
    /// already-cached fragment resolutions.
    /// </summary>
    public void WritePublicHtml(Utf8JsonWriter writer)
    {
        foreach (var fragment in fragments)
        {
            WriteSegments(writer, fragment.GetPublicHtml().AsSpan());
        }

        // The empty final segment ends the string value. With no fragments it is the only write,
        // which gives an empty JSON string.
        writer.WriteStringValueSegment(ReadOnlySpan<char>.Empty, true);
    }

    /// <summary>
    /// Streams a char span as a sequence of segments no longer than
    /// <see cref="SegmentSize"/>. A segment boundary never splits a surrogate pair.
    /// </summary>
    public static void WriteSegments(Utf8JsonWriter writer, ReadOnlySpan<char> value)
    {
        while (!value.IsEmpty)
        {
            var segmentLength = Math.Min(value.Length, SegmentSize);
            // When more text follows and the chunk ends on a high surrogate, that character moves
            // to the next chunk. Example: 5000 chars with a high surrogate at index 4095 give
            // segments of 4095 and 905 chars.
            if (segmentLength < value.Length && char.IsHighSurrogate(value[segmentLength - 1]))
            {
                segmentLength--;
            }

            writer.WriteStringValueSegment(value[..segmentLength], isFinalSegment: false);
            value = value[segmentLength..];
        }
    }

    public static void WriteString(Utf8JsonWriter writer, string? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
        }
        else if (value.Length <= SegmentSize)
        {
            writer.WriteStringValue(value);
        }
        else
        {
            // Values longer than SegmentSize are streamed in chunks, and the empty final segment
            // closes the string.
            WriteSegments(writer, value.AsSpan());
            writer.WriteStringValueSegment(ReadOnlySpan<char>.Empty, true);
        }
    }
}
