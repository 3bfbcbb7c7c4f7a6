/*
 * Caches two JSON records in the blob store beside a media file's binary: the text returned by the
 * sync client's remote extraction, and a metadata record holding size, MIME type, image width and
 * height and the content link. Each cache is written once and never refreshed, so both extract
 * paths return as soon as their blob exists. Metadata extraction is serialized per content item
 * and binary through a static map of one-slot semaphores, and the blob is checked again after the
 * semaphore is taken so that a caller who waited skips work already done. Readers deserialize the
 * JSON and turn any read or parse failure into an error result or null.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Configuration;
using SixLabors.ImageSharp;

namespace Dalnonix.Graph.Cms.Media;

internal sealed partial class BlobCachingMediaExtractor
{
    /// <summary>
    /// Prefix of the extracted-text cache blob; BuildBlobUri joins it with the last segment of the
    /// binary ID.
    /// </summary>
    internal const string ExtractMediaBlobName = "ExtractedMediaInformation";

    internal const string ExtractMetadataBlobName = "ExtractedMetadata";

    private readonly IBlobFactory _blobFactory;

    private readonly ISyncClient _client;

    private readonly ILogger<BlobCachingMediaExtractor> _logger;

    private readonly IOptionsMonitor<GraphCmsOptions> _cmsGraphOptions;

    /// <summary>
    /// The wrapper records give the JSON a fixed outer shape, so the reader deserializes exactly
    /// the type the writer serialized.
    /// </summary>
    internal sealed record CachedMediaExtract(Extract ExtractedValue);

    internal sealed record CachedMetadataExtract(MediaMetadata Metadata);

    /// <summary>
    /// Static, so every instance shares the same locks; each key from GetContentKey has an entry
    /// only while some caller holds or waits on it.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, SemaphoreSlim> ExtractionSemaphores = new();

    public BlobCachingMediaExtractor(
        IBlobFactory blobFactory,
        ISyncClient client,
        ILogger<BlobCachingMediaExtractor> logger,
        IOptionsMonitor<GraphCmsOptions> cmsGraphOptions)
    {
        _blobFactory = blobFactory;
        _client = client;
        _logger = logger;
        _cmsGraphOptions = cmsGraphOptions;
    }

    /// <summary>
    /// Text runs first, then metadata; each step skips on its own when its cache exists, so a rerun
    /// only fills in what is missing.
    /// </summary>
    internal async Task ExtractAsync(IContentMedia contentMedia, CancellationToken cancellationToken = default)
    {
        await ExtractMediaAsync(contentMedia, cancellationToken);
        await ExtractMetadataAsync(contentMedia, cancellationToken);
    }

    internal async Task<ValueResponse<Extract>> GetExtractedMediaAsync(IContentMedia contentMedia, CancellationToken cancellationToken = default)
    {
        // A null blob means there is no binary, or neither the current nor the legacy cache name
        // exists.
        var blob = await GetBlobAsync(contentMedia);
        if (blob == null)
        {
            return new ValueResponse<Extract>()
            {
                Result = Client.Responses.Result.Error
            };
        }
        // A blob that cannot be opened or parsed also yields an Error result instead of an
        // exception.
        return await DeserializeCachedDataAsync<CachedMediaExtract, ValueResponse<Extract>>(
            blob,
            cached => new ValueResponse<Extract>() { Value = cached.ExtractedValue, Result = Client.Responses.Result.Ok },
            () => new ValueResponse<Extract>() { Result = Client.Responses.Result.Error },
            cancellationToken);
    }

    internal async Task ExtractMediaAsync(IContentMedia contentMedia, CancellationToken cancellationToken = default)
    {
        if (contentMedia.BinaryData == null)
        {
            return;
        }

        var blob = _blobFactory.GetBlob(BuildBlobUri(contentMedia, ExtractMediaBlobName));
        if (await blob.ExistsAsync(cancellationToken))
        {
            // Return early because this data we are caching should never change - no need to check version
            return;
        }

        var fileInfo = await GetFileInfoAsync(contentMedia, openReadStream: true);
        await using var blobStream = fileInfo.CreateReadStream();

        // Files over the configured limit are never sent and leave no cache, so every later call
        // repeats this check and skips them again.
        if (blobStream.Length > _cmsGraphOptions.CurrentValue.ExtractTextFromMediaDataMaxSize)
        {
            return;
        }

        var extraction = await _client.ExtractAsync(blobStream, TimeSpan.Zero, cancellationToken);
        // Only a successful response that carries a value is cached; any other response is logged
        // and nothing is written, so the next call tries the extraction again.
        if (extraction != null && extraction.Result == Client.Responses.Result.Ok && extraction.Value != null)
        {
            await SerializeToBlobAsync(blob, new CachedMediaExtract(extraction.Value), cancellationToken);
        }
        else
        {
            LogExtractionError(_logger, contentMedia.ContentLink, errorMessage: extraction?.Error?.Message);
        }
    }

    internal async Task<MediaMetadata?> GetExtractedMetadataAsync(IContentMedia contentMedia, CancellationToken cancellationToken = default)
    {
        if (contentMedia.BinaryData == null)
        {
            return null;
        }

        var blob = _blobFactory.GetBlob(BuildBlobUri(contentMedia, ExtractMetadataBlobName));
        if (!await blob.ExistsAsync(cancellationToken))
        {
            return null;
        }

        return await DeserializeCachedDataAsync<CachedMetadataExtract, MediaMetadata?>(
            blob,
            cached => cached.Metadata,
            () => null,
            cancellationToken);
    }

    internal async Task ExtractMetadataAsync(IContentMedia contentMedia, CancellationToken cancellationToken = default)
    {
        if (contentMedia.BinaryData == null)
        {
            return;
        }

        var blob = _blobFactory.GetBlob(BuildBlobUri(contentMedia, ExtractMetadataBlobName));
        if (await blob.ExistsAsync(cancellationToken))
        {
            // Return early because this data we are caching should never change - no need to check version
            return;
        }

        // Stays null until the semaphore is acquired, so finally releases only a lock that was
        // actually taken, for example not when WaitAsync is cancelled.
        ExtractionLock? extractionLock = null;

        try
        {
            extractionLock = await AcquireExtractionLockAsync(contentMedia, cancellationToken);

            // A caller that held the lock first may have written the blob while this one waited;
            // without this recheck the metadata would be computed and written a second time.
            blob = _blobFactory.GetBlob(BuildBlobUri(contentMedia, ExtractMetadataBlobName));
            if (await blob.ExistsAsync(cancellationToken))
            {
                return;
            }

            var data = await GetMetadataAsync(contentMedia, cancellationToken);

            // When no metadata comes back, no blob is written and a later call tries again.
            if (data != null)
            {
                await SerializeToBlobAsync(blob, new CachedMetadataExtract(data), cancellationToken);
            }
        }
        finally
        {
            ReleaseExtractionLock(extractionLock);
        }
    }

    private static void ReleaseExtractionLock(ExtractionLock? extractionLock)
    {
        if (extractionLock is not null)
        {
            // Cleanup: the entry is removed while the semaphore is still held, and only if it is
            // this instance; callers already queued on it see it is stale and acquire again.
            ExtractionSemaphores.TryRemove(new KeyValuePair<string, SemaphoreSlim>(extractionLock.ContentKey, extractionLock.Semaphore));

            // The next acquire for this key builds a fresh semaphore through GetOrAdd; this one is
            // not disposed because callers that took it from the map may still wait on it.
            extractionLock.Semaphore.Release();
        }
    }

    internal static async Task<ExtractionLock> AcquireExtractionLockAsync(
        IContentMedia contentMedia,
        CancellationToken cancellationToken)
    {
        var contentKey = GetContentKey(contentMedia);
        // The first caller for a key creates a one-slot semaphore; concurrent callers for the same
        // key get that same instance and queue on WaitAsync.
        while (true)
        {
            var semaphore = ExtractionSemaphores.GetOrAdd(contentKey, _ => new SemaphoreSlim(1, 1));

            await semaphore.WaitAsync(cancellationToken);

            // Proceed only on the instance still in the map; a removed one is released and the
            // acquire starts again.
            if (ExtractionSemaphores.TryGetValue(contentKey, out var current) && ReferenceEquals(current, semaphore))
            {
                return new ExtractionLock(contentKey, semaphore);
            }

            semaphore.Release();
        }
    }

    private static string GetContentKey(IContentMedia contentMedia)
    {
        var binaryId = contentMedia.BinaryData?.ID?.ToString() ?? string.Empty;

        // The "N" format is 32 hex digits without hyphens, so a key is that GUID, an underscore,
        // then the binary ID; a replaced binary on the same content gets a new key, and a missing
        // binary leaves the GUID followed by a bare underscore.
        return $"{contentMedia.ContentGuid:N}_{binaryId}";
    }

    private static async Task<MediaMetadata?> GetMetadataAsync(IContentMedia contentMedia, CancellationToken cancellationToken)
    {
        if (contentMedia.BinaryData == null)
        {
            return null;
        }

        MediaMetadata? metaData = null;

        if (contentMedia is IContentMedia media)
        {
            var fileInfo = await contentMedia.BinaryData.AsFileInfoAsync(DateTimeOffset.Now, cancellationToken: cancellationToken);

            // Width and height start at 0, which is what files that are not images keep.
            metaData = new MediaMetadata(
                fileInfo?.Length,
                GetMimeTypeSafe(media),
                0,
                0,
                contentMedia.ContentLink?.ToString());
        }

        if (contentMedia is IContentImage image)
        {
            var imageInfo = await LoadImageSafeAsync(image);

            // For images, both dimensions are replaced by the identified values, and they become
            // null, not 0, when identification fails.
            metaData = metaData! with
            {
                Width = imageInfo?.Width,
                Height = imageInfo?.Height,
            };
        }

        return metaData;
    }

    private static async Task<ImageInfo?> LoadImageSafeAsync(IContentImage image)
    {
        try
        {
            if (image.BinaryData == null)
            {
                return null;
            }

            using var stream = image.BinaryData.OpenRead();

            // Identify reads only the image header to get the dimensions, without decoding the
            // pixels.
            return await Image.IdentifyAsync(stream);
        }
        catch
        {
            // Swallow
        }

        return null;
    }

    private async Task<Blob?> GetBlobAsync(IContentMedia contentMedia)
    {
        if (contentMedia.BinaryData == null)
        {
            return null;
        }

        var blob = _blobFactory.GetBlob(BuildBlobUri(contentMedia, ExtractMediaBlobName));
        // The name built from the binary ID is checked first; older caches were named after the
        // content link.
        if (await blob.ExistsAsync())
        {
            return blob;
        }

        // NOTE: Check for the legacy blob name for content media that exists in the current environment
        var legacyBlob = _blobFactory.GetBlob(BuildLegacyBlobUri(contentMedia, ExtractMediaBlobName));

        return await legacyBlob.ExistsAsync() ? legacyBlob : null;
    }

    private static async Task<T> DeserializeCachedDataAsync<TCached, T>(
        Blob blob,
        Func<TCached, T> onSuccess,
        Func<T> onFailure,
        CancellationToken cancellationToken)
    {
        try
        {
            using var mediaStream = await blob.OpenReadAsync(cancellationToken);
            var data = await JsonSerializer.DeserializeAsync<TCached>(mediaStream, cancellationToken: cancellationToken);

            // A JSON literal null deserializes to null and is reported through onFailure, the same
            // as a parse error.
            return data is not null ? onSuccess(data) : onFailure();
        }
        catch
        {
            ;
        }

        return onFailure();
    }

    private static async Task SerializeToBlobAsync<T>(Blob blob, T data, CancellationToken cancellationToken)
    {
        using var writeStream = await blob.OpenWriteAsync(cancellationToken);
        await JsonSerializer.SerializeAsync(writeStream, data, cancellationToken: cancellationToken);
    }

    private static async Task<IFileInfo> GetFileInfoAsync(IContentMedia contentMedia, bool openReadStream)
    {
        // NOTE: Use modified time from media if possible, as this is used to validate cache busting. Otherwise, set it to current time so it always invalidate the cache.
        var changeDate = (contentMedia as IChangeTrackable)?.Saved.ToUniversalTime();

        return await contentMedia.BinaryData.AsFileInfoAsync(
            changeDate.HasValue ? (DateTimeOffset)changeDate : DateTimeOffset.Now,
            openReadStream);
    }

    internal static Uri BuildBlobUri(IContentMedia contentMedia, string blobName = ExtractMediaBlobName)
    => new($"{contentMedia.BinaryDataContainer}/{blobName}_{contentMedia.BinaryData.ID.Segments.Last()}.json");

    internal static Uri BuildLegacyBlobUri(IContentMedia contentMedia, string blobName = ExtractMediaBlobName)
           => new($"{contentMedia.BinaryDataContainer}/{blobName}_{contentMedia.ContentLink}.json");

    [LoggerMessage(Level = LogLevel.Information, Message = "Extraction failed for content: {contentLink}. Response message: {errorMessage}")]
    public static partial void LogExtractionError(ILogger<BlobCachingMediaExtractor> logger, ContentReference? contentLink, string? errorMessage);

    internal static string GetMimeTypeSafe(IContentMedia media)
    {
        try
        {
            // NOTE: Throws an exception for unknown file extension mapping
            return media.MimeType;
        }
        catch
        {
            ;
        }

        // Generic binary type returned when the MIME lookup throws.
        return "application/octet-stream";
    }
}
