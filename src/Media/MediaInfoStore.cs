/*
 * Serves media info and extracted text for indexing. It uses the blob metadata source when the
 * binary supports metadata access and the sidecar source otherwise. Every path stores the info it
 * gets in the shared cache under the blob ID, so a text read or an extraction also answers later
 * info requests without another load. Text reads pass the configured size limit, and a too-large
 * or failed read becomes a job counter or warning and a null result. Imported media are grouped by
 * blob so each binary is extracted once for all its versions.
 */
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Extensions;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using Microsoft.Extensions.Options;

namespace Dalnonix.Graph.Cms.Media;

/// <summary>
/// The single entry point for media metadata and text. Binaries with blob metadata access are read
/// through the blob metadata, all others through the sidecar source; metadata and text share one
/// in-process cache so a single image is extracted once.
/// </summary>
internal sealed partial class MediaInfoStore(
    BlobMetadataMediaInfoSource metadataSource,
    SidecarMediaInfoSource sidecarSource,
    MediaInfoCache cache,
    IOptionsMonitor<GraphCmsOptions> options,
    ILogger<MediaInfoStore> logger)
{
    internal const string TextReadFailedWarning = "Could not read the extracted text.";

    /// <summary>Gets the media info, loading it once on a cache miss.</summary>
    public async ValueTask<MediaInfo?> GetMediaInfoAsync(IContentMedia media, CancellationToken cancellationToken = default)
    {
        var binary = media.BinaryData;
        if (binary is null)
        {
            return null;
        }

        // The load gets CancellationToken.None because other callers may await the same shared
        // load. This caller's token only ends its own wait.
        return await cache.GetOrAddAsync(CacheKey(binary), () => LoadInfoAsync(media, binary, CancellationToken.None), cancellationToken);
    }

    /// <summary>
    /// The extracted text, or null if the media has no binary, is too big or could not be read.
    /// </summary>
    public async Task<string?> GetTextAsync(IContentMedia media, GraphIndexingJobSynchronizationContext? jobContext, CancellationToken cancellationToken = default)
    {
        var binary = media.BinaryData;
        if (binary is null)
        {
            return null;
        }

        var maxSize = options.CurrentValue.ExtractTextFromMediaDataMaxSize;
        MediaTextRead read = binary is IBlobMetadataAccess blob
            ? await metadataSource.ReadTextAsync(media, blob, maxSize, cancellationToken)
            : await sidecarSource.ReadTextAsync(media, binary, maxSize, cancellationToken);

        // Info is cached before the size and failure checks, so metadata read alongside a
        // too-large or unreadable text still reaches the cache.
        if (read.Info is { } info)
        {
            cache.Set(CacheKey(binary), info);
        }

        // The size check comes first. With a limit of 1,000 bytes and a 5,000-byte binary, the
        // size is logged, the job's too-large count goes up and null is returned, and no warning
        // is added.
        if (read.TooLargeLength is { } length)
        {
            LogMediaDataTooLarge(logger, media.ContentLink, length, maxSize);

            jobContext?.AddMediaTextTooLarge();
            return null;
        }

        if (read.ReadFailed)
        {
            jobContext?.AddContentWarning(media.GetPublicReference(),
                GraphSynchronizationErrorType.Warning, TextReadFailedWarning);

            return null;
        }

        return read.Text;
    }

    /// <returns> True if the media info and text was extracted. </returns>
    public async Task<bool> ExtractAsync(IContentMedia media, CancellationToken cancellationToken = default)
    {
        var binary = media.BinaryData;
        if (binary is null)
        {
            return false;
        }

        MediaExtractResult result = binary is IBlobMetadataAccess blob
            ? await metadataSource.ExtractAsync(media, blob, cancellationToken)
            : await sidecarSource.ExtractAsync(media, cancellationToken);

        // Info may be present even when Extracted is false, and it is cached either way.
        if (result.Info is { } info)
        {
            cache.Set(CacheKey(binary), info);
        }

        return result.Extracted;
    }

    /// <summary>
    /// Extracts the text of imported media. Versions sharing an identical blob are extracted
    /// once, and all of them are returned when that extraction succeeds.
    /// </summary>
    public async Task<IReadOnlyList<IContentMedia>> ExtractImportedAsync(IEnumerable<IContentMedia> media, CancellationToken cancellationToken = default)
    {
        var extracted = new List<IContentMedia>();
        // Media without a binary are dropped. If versions v1 and v2 share blob A and v3 uses blob
        // B, only v1 and v3 are extracted, and v2 is returned along with v1 when A succeeds.
        foreach (var versions in media.Where(m => m.BinaryData is not null).GroupBy(m => m.BinaryData!.ID))
        {
            var first = versions.First();
            try
            {
                if (await ExtractAsync(first, cancellationToken))
                {
                    extracted.AddRange(versions);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // A failure on one blob is logged and the loop moves on. An
                // OperationCanceledException escapes only when this call's token was cancelled;
                // any other is logged like a failure.
                LogImportExtractionFailed(logger, exception, first.ContentLink);
            }
        }

        return extracted;
    }

    private Task<MediaInfo?> LoadInfoAsync(IContentMedia media, Blob binary, CancellationToken cancellationToken)
    {
        return binary is not IBlobMetadataAccess blob
            ? sidecarSource.LoadInfoAsync(media, cancellationToken)
            : metadataSource.LoadInfoAsync(media, blob, cancellationToken);
    }

    /// <summary>
    /// Versions sharing a blob share its ID and so one cache entry.
    /// </summary>
    private static string CacheKey(Blob binary) => binary.ID.ToString();

    [LoggerMessage(Level = LogLevel.Information, Message = "Extracting text from media data {contentReference} skipped: the binary is {length} bytes, larger than the limit of {maxSize} bytes.")]
    private static partial void LogMediaDataTooLarge(ILogger logger, ContentReference contentReference, long length, int maxSize);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not extract the text of the imported media '{ContentLink}'.")]
    private static partial void LogImportExtractionFailed(ILogger logger, Exception exception, ContentReference contentLink);
}

/// <summary>
/// Metadata of a media binary, as it was read or extracted by <see cref="MediaInfoStore"/>.
/// </summary>
internal record MediaMetadata(long? Size, string? MimeType, int? Height, int? Width, string? ContentLink);
