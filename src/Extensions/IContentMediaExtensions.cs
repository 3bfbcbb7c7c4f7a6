/*
 * Fetches media info at most once per mapping context by caching the store's result in the
 * context's shared data dictionary.
 */
using EPiServer.Core;
using Dalnonix.Graph.Cms.Content;
using Dalnonix.Graph.Cms.Media;

namespace Dalnonix.Graph.Cms.Extensions;

internal static class IContentMediaExtensions
{
    private const string MediaMetadataKey = "MetadataKey";

    public static async ValueTask<MediaInfo?> GetOrAddMediaInfoAsync(this IContentMedia media, MediaInfoStore mediaInfoStore, ContentMappingContext mappingContext, CancellationToken cancellationToken)
    {
        var data = mappingContext.Data;

        // Media info is cached in the data dictionary with a key "MetadataKey"
        if (data.TryGetValue(MediaMetadataKey, out var objMediaInfo))
        {
            return objMediaInfo as MediaInfo;
        }

        var mediaInfo = await mediaInfoStore.GetMediaInfoAsync(media, cancellationToken);
        // The result is stored even when it is null, so later calls in the same context return
        // null without asking the store again.
        data[MediaMetadataKey] = mediaInfo;

        return mediaInfo;
    }
}
