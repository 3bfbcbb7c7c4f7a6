/*
 * Packs text into a string of at most a given length and unpacks it again. The string is tagged
 * "b:" for plain UTF-8 in Base64 or "z:" for Brotli-compressed UTF-8 in Base64. TryEncode converts
 * the text to UTF-8 once, tries to compress it within the byte budget and keeps whichever form
 * fits or is shorter. TryDecode picks its path from the prefix.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text;

namespace Dalnonix.Graph.Cms.Media
{
    internal sealed record MediaTextRead(string Text, MediaInfo Info, long? TooLargeLength, bool ReadFailed)
    {
        /// <summary>
        /// This is a single shared instance. Because records compare by value, any read whose four
        /// fields are all empty or false equals it.
        /// </summary>
        public static MediaTextRead NoText { get; } = new(null, null, null, false);
    }

    internal sealed record MediaExtractResult(bool Extracted, MediaInfo Info)
    {
        public static MediaExtractResult None { get; } = new(false, null);
    }

    internal static class MediaTextEncoding
    {
        private const string PlainPrefix = "b:";
        private const string CompressedPrefix = "z:";
        private const int BrotliQuality = 4;      // fast compression
        private const int BrotliWindow = 22;      // the decoder's default window; keeps buffers and output deterministic

        /// <summary>
        /// Encodes text so the result is guaranteed to be at most <paramref name="maxLength"/> characters:
        /// it uses Brotli when the text does not fit plainly or when that is shorter than plain Base64,
        /// uses plain Base64 when the whole text fits, and returns false otherwise.
        /// </summary>
        public static bool TryEncode(string text, int maxLength, out string encoded)
        {
            encoded = string.Empty;

            // Largest number of input bytes whose base64 fits into maxLength minus the prefix.
            var maxBytes = (maxLength - PlainPrefix.Length) / 4 * 3;
            // For maxLength 100, maxBytes is (100 - 2) / 4 * 3 = 72, whose Base64 is 96
            // characters, or 98 with the prefix. Any maxLength below 6 gives 0, so the text is
            // refused.
            if (maxBytes <= 0)
            {
                return false;
            }

            // Encode once: the byte form is what gets compressed, or the plain form. The length
            // is checked after the encoding because some exotic text (unpaired surrogates) can encode to
            // more bytes than characters.
            var encodedBytes = ArrayPool<byte>.Shared.Rent(Encoding.UTF8.GetByteCount(text));
            var utf8 = encodedBytes.AsSpan(0, Encoding.UTF8.GetBytes(text.AsSpan(), encodedBytes));
            // The compression buffer is capped at the smaller of the budget and the text size, so
            // any compressed result fits the limit and is never larger than the plain bytes.
            var plainBytes = Math.Min(maxBytes, utf8.Length);

            var compressed = ArrayPool<byte>.Shared.Rent(plainBytes);
            try
            {
                var count = TryCompress(utf8, compressed.AsSpan(0, plainBytes));
                // Compression wins when the plain form cannot fit, or when its Base64 is strictly
                // shorter. For example, 10 bytes compressed to 9 give 12 characters against 16,
                // but 9 bytes compressed to 8 give 12 and 12, so plain is used.
                if (count >= 0 && (utf8.Length > maxBytes || Base64Length(count) < Base64Length(utf8.Length)))
                {
                    encoded = CompressedPrefix + Convert.ToBase64String(compressed, 0, count);
                    return true;
                }

                // Plainly only if everything fits.
                if (utf8.Length <= maxBytes)
                {
                    // Empty text always ends up here as the bare prefix, because a zero-length
                    // buffer leaves no shorter compressed form.
                    encoded = PlainPrefix + Convert.ToBase64String(utf8);
                    return true;
                }

                return false;
            }
            finally
            {
                // Rented arrays can be longer than requested, so both are used only through
                // explicit lengths; the result string is built before they go back to the pool.
                ArrayPool<byte>.Shared.Return(encodedBytes);
                ArrayPool<byte>.Shared.Return(compressed);
            }
        }

        public static bool TryDecode(string value, out string text)
        {
            text = string.Empty;
            // A value shorter than a prefix returns false, and so does a value with an unknown
            // prefix, via the final return.
            if (value is null || value.Length < PlainPrefix.Length)
            {
                return false;
            }

            try
            {
                if (value.StartsWith(PlainPrefix, StringComparison.Ordinal))
                {
                    text = Encoding.UTF8.GetString(Convert.FromBase64String(value[PlainPrefix.Length..]));
                    return true;
                }

                if (value.StartsWith(CompressedPrefix, StringComparison.Ordinal))
                {
                    using var input = new MemoryStream(Convert.FromBase64String(value[CompressedPrefix.Length..]));
                    using var brotli = new BrotliStream(input, CompressionMode.Decompress);
                    // Encoding.UTF8 replaces invalid byte sequences instead of throwing, so
                    // corrupt data that still decompresses returns true.
                    using var reader = new StreamReader(brotli, Encoding.UTF8);

                    text = reader.ReadToEnd();
                    return true;
                }
            }
            catch (Exception ex) when (
                ex is FormatException or InvalidDataException or InvalidOperationException)
            {
                // Only the listed exception types become false; any other exception propagates.
                text = string.Empty;
            }

            return false;
        }

        /// <summary>
        /// Compresses into the caller's buffer, returning the written count, or -1 when the text does not
        /// fit that buffer — the caller falls back to its other encoding rather than failing.
        /// </summary>
        private static int TryCompress(ReadOnlySpan<byte> source, Span<byte> destination)
        {
            using var encoder = new BrotliEncoder(BrotliQuality, BrotliWindow);
            // A single call with isFinalBlock true either compresses the whole input or fails. The
            // consumed count is ignored because Done means all of the input was used.
            var status = encoder.Compress(source, destination, out _, out var count, isFinalBlock: true);

            return status is OperationStatus.Done ? count : -1;
        }

        // Example use: Base64Length(9) is 12, because every three bytes become four characters — eight
        // bytes of input would reach 12 as well.
        private static int Base64Length(int byteCount) => (byteCount + 2) / 3 * 4;
    }
}
