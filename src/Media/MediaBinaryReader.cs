/*
 * Turns a media item's binary into a MediaInfo: a missing binary or file gives null, a non-image
 * reports its length with 0 by 0 and is final, and an image takes its dimensions from
 * ImageDimensionReader.
 */
using EPiServer.Core;
using Microsoft.Extensions.FileProviders;

namespace Dalnonix.Graph.Cms.Media;

/// <summary>
/// Reads size and dimensions of media binaries.
/// </summary>
internal static class MediaBinaryReader
{
    public static async Task<MediaInfo?> ReadInfoAsync(IContentMedia media, CancellationToken cancellationToken = default)
    {
        if (media.BinaryData is null)
        {
            return null;
        }

        IFileInfo? fileInfo = await media.BinaryData.AsFileInfoAsync(DateTimeOffset.Now, false, cancellationToken);

        if (fileInfo?.Exists is not true)
        {
            return null;
        }

        if (media is not IContentImage)
        {
            return new MediaInfo(fileInfo.Length, 0, 0, IsFinal: true);
        }

        var dimensions = await ImageDimensionReader.ReadAsync(media.BinaryData, fileInfo.Length, cancellationToken);

        // A null result from the reader yields null width and height with IsFinal false, while a
        // (null, null) result is kept as final.
        return new MediaInfo(fileInfo.Length, dimensions?.width, dimensions?.height, IsFinal: dimensions is not null);
    }

    public static string GetMediaMimeType(IContentMedia media)
    {
        try
        {
            return media.MimeType;
        }
        catch
        {
            return "application/octet-stream";
        }
    }
}
