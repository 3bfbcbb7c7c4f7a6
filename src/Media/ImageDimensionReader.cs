/*
 * Reads at most 64 KiB from the start of a blob, tries direct header parsing for PNG, GIF and ICO,
 * then ImageSharp identification of the same bytes. An ImageSharp failure leads to identifying a
 * stream over the whole blob only when the prefix filled its buffer and the blob may be longer.
 * The result separates (w, h) from (null, null), a binary that is empty or not a recognised image,
 * and from null, a failed read.
 */
using System.Buffers.Binary;
using EPiServer.Framework.Blobs;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;

namespace Dalnonix.Graph.Cms.Media;

/// <summary>
/// Reads an image's width and height from the first <see cref="PrefixSize"/> bytes of its binary.
/// PNG, GIF and ICO headers are parsed directly; other formats are identified by ImageSharp from the
/// prefix, and only when the prefix may be cut short is the full binary probed.
/// </summary>
internal static class ImageDimensionReader
{
    internal const int PrefixSize = 65536;

    private static ReadOnlySpan<byte> PngSignature => new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

    private static readonly DecoderOptions IdentifyOptions = new DecoderOptions { SkipMetadata = true, MaxFrames = 1u };

    /// <summary>(width, height) pairs — null means the binary could not be read.</summary>
    public static async Task<(int? width, int? height)?> ReadAsync(Blob binary, long? length, CancellationToken cancellationToken)
    {
        try
        {
            // The length bounds the buffer so small files allocate only what they hold: length
            // 1000 takes 1000, an unknown length takes 65536, and a zero or negative length
            // returns (null, null) without reading.
            var take = (int)Math.Min(length ?? PrefixSize, PrefixSize);

            if (take <= 0)
            {
                return (null, null);
            }

            var prefix = new byte[take];

            var read = await binary.ReadAsync(0, prefix, cancellationToken);

            // Truncated means the buffer was filled and the blob is longer or of unknown length;
            // for length 200000 with 65536 bytes read it is true, for length 1000 with 1000 read
            // it is false.
            var truncated = read >= take && (length is null || read < length); // might hide more.

            if (TryReadHeader(prefix.AsSpan(0, read), out var width, out var height))
            {
                return (width, height);
            }

            try
            {
                // Only the bytes actually read are wrapped, so a short read does not hand the
                // zeroed tail of the buffer to ImageSharp.
                var info = await Image.IdentifyAsync(IdentifyOptions, new MemoryStream(prefix, 0, read, writable: false), cancellationToken);

                return (info.Width, info.Height);
            }
            catch (UnknownImageFormatException)
            {
                return (null, null);
            }
            catch (Exception ex) when (truncated && ex is not OperationCanceledException)
            {
                // The prefix may be incomplete; probe the full binary below.
            }

            await using var fullStream = await binary.OpenReadAsync(cancellationToken);

            var fullInfo = await Image.IdentifyAsync(IdentifyOptions, fullStream, cancellationToken);

            return (fullInfo.Width, fullInfo.Height);
        }
        catch (ImageFormatException)
        {
            return (null, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Widths and heights straight from a PNG <c>IHDR</c>, a GIF logical screen descriptor, or an ICO
    /// directory, without decoding. Returns false when the data is none of these or the values are not positive.
    /// </summary>
    internal static bool TryReadHeader(ReadOnlySpan<byte> data, out int width, out int height)
    {
        // Needs 24 bytes: the signature, the chunk length, the IHDR type at offset 12, then
        // big-endian width and height at 16 and 20.
        if (data.Length >= 24 && data.StartsWith(PngSignature) && data.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            // Cap, not cast: a value above Int32.MaxValue must not wrap to a negative width.
            width = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16)), int.MaxValue);
            height = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20)), int.MaxValue);

            return width > 0 && height > 0;
        }

        // Only the two GIF versions are accepted.
        if (data.Length >= 10 && (data.StartsWith("GIF87a"u8) || data.StartsWith("GIF89a"u8)))
        {
            // GIF stores 16-bit little-endian width and height at offsets 6 and 8; a zero
            // dimension returns false here without trying the icon path.
            width = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(6));
            height = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(8));

            return width > 0 && height > 0;
        }

        return TryReadIconDirectory(data, out width, out height);
    }

    /// <remarks>
    /// Reports the largest entry of the directory; a size byte of <c>0</c> means 256.
    /// Returns <c>false</c> when the directory is malformed.
    /// </remarks>
    private static bool TryReadIconDirectory(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;

        if (data.Length < 6 || data[0] != 0 || data[1] != 0 || data[3] != 0 || data[2] is not (1 or 2))
        {
            return false;
        }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(4));

        // Each directory entry is 16 bytes, so three entries need 54 bytes, and counts above 4095
        // can never fit the 65536-byte prefix.
        if (count == 0 || data.Length < 6 + 16 * count)
        {
            return false;
        }

        for (var i = 0; i < count; i++)
        {
            var entry = data.Slice(6 + 16 * i, 16);

            // The reserved byte must be zero.
            if (entry[3] != 0)
            {
                width = height = 0;

                return false;
            }

            var entryWidth = entry[0] == 0 ? 256 : entry[0];
            var entryHeight = entry[1] == 0 ? 256 : entry[1];

            // Compares by area and keeps the first entry on ties; starting from 0 by 0, the first
            // entry is always taken, so 16x16 followed by 0,0 ends as 256x256.
            if (entryWidth * entryHeight > width * height)
            {
                width = entryWidth;
                height = entryHeight;
            }
        }

        return true;
    }
}
