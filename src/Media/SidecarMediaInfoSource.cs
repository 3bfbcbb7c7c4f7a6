/*
 * Answers media info and searchable text for indexing from a persisted sidecar store, and turns to
 * the media binary or the text extractor only when the sidecar has nothing usable. LoadInfoAsync
 * reads sidecar metadata first. When it has to read the binary, it writes a final result back so
 * later runs are answered from the sidecar. ExtractAsync fills the text sidecar when no readable
 * one exists and then, if asset metadata indexing is on, goes through LoadInfoAsync. ReadTextAsync
 * only reads the text sidecar and never runs extraction itself.
 */
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using EPiServer.Core;
using EPiServer.Framework.Blobs;

namespace Dalnonix.Graph.Cms.Media;

/// <summary>
/// Resolves media info and searchable text, preferring the durable sidecar cache and falling
/// back to the binary when the sidecar cannot answer.
/// </summary>
sealed partial class SidecarMediaInfoSource
{
    private readonly MediaSidecarStore _sidecarStore;
    private readonly MediaTextExtractor _textExtractor;
    /// <summary>
    /// Read through CurrentValue on each ExtractAsync call, so a changed IndexAssetMetadata setting
    /// takes effect without recreating this object.
    /// </summary>
    private readonly IOptionsMonitor<GraphCmsOptions> _options;
    private readonly ILogger<SidecarMediaInfoSource> _logger;

    public SidecarMediaInfoSource(MediaSidecarStore sidecarStore, MediaTextExtractor textExtractor,
        IOptionsMonitor<GraphCmsOptions> options, ILogger<SidecarMediaInfoSource> logger)
    {
        _sidecarStore = sidecarStore;
        _textExtractor = textExtractor;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Media info, from the persisted sidecar metadata when that is enough, otherwise read from
    /// the binary — in which case a final result is persisted for the next indexing run.
    /// </summary>
    public async Task<MediaInfo?> LoadInfoAsync(IContentMedia media, CancellationToken cancellationToken = default)
    {
        var metadata = await _sidecarStore.ReadMetadataAsync(media, cancellationToken);
        // A sidecar size of zero or more counts as a cached answer and is used as stored. A
        // missing or negative size sends the call on to the binary.
        if (metadata is { Size: >= 0 })
        {
            return new MediaInfo(metadata.Size, metadata.Width, metadata.Height, IsFinal: true);
        }

        var info = await MediaBinaryReader.ReadInfoAsync(media, cancellationToken);
        // Only a result marked final is persisted. A null or non-final result is returned as it
        // is, and the binary is read again on the next call.
        if (info is { IsFinal: true })
        {
            var mimeType = MediaBinaryReader.GetMediaMimeType(media);
            var newMetadata = new MediaMetadata(info.Size, mimeType, info.Height, info.Width, media.ContentLink?.ToString());
            await _sidecarStore.WriteMetadataAsync(media, newMetadata, cancellationToken);
        }

        return info;
    }

    /// <summary>
    /// The searchable text of a media item, read from its text sidecar.
    /// </summary>
    public async Task<MediaTextRead?> ReadTextAsync(IContentMedia media, Blob binary, int maxSize,
        CancellationToken cancellationToken = default)
    {
        // The size cap is checked before the sidecar is read.
        var info = await binary.AsFileInfoAsync(media is IChangeTrackable saved ? saved.Saved : DateTimeOffset.Now, cancellationToken: cancellationToken);
        // Example: with maxSize 1000000 and a 2500000-byte binary, the call returns the length
        // 2500000 and the sidecar is not read.
        if (info.Length > maxSize)
        {
            return new MediaTextRead(null, null, info.Length, false);
        }

        // Any exception from the sidecar read is caught, except a cancellation raised while this
        // call's token is cancelled, which propagates to the caller.
        try
        {
            var (sidecarExtract, _) = await _sidecarStore.ReadTextAsync(media, cancellationToken);
            // A missing sidecar or missing text yields null text with the failure flag false,
            // which differs from the read-failure result below.
            return new MediaTextRead(sidecarExtract?.Text, null, null, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The sidecar could not be read, so the item is indexed without text.
            LogTextReadFailed(_logger, ex, media.ContentLink);
            return new MediaTextRead(null, null, null, true);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Could not read the text sidecar of media '{ContentLink}'. The media item is indexed without text.")]
    private static partial void LogTextReadFailed(ILogger logger, Exception exception, ContentReference contentLink);

    /// <summary>
    /// Extracts the media's text into its sidecar when no readable one exists, and loads the media
    /// info when asset metadata is indexed.
    /// </summary>
    public async Task<MediaExtractResult> ExtractAsync(IContentMedia media,
        CancellationToken cancellationToken = default)
    {
        // The && short-circuits. When a readable text sidecar exists, no extraction runs and the
        // flag is false. Otherwise the flag is true only when extraction reports the Extracted
        // kind.
        var extractedTextSidecar = !await _sidecarStore.HasReadableTextAsync(media, cancellationToken)
            && (await ExtractTextAsync(media, cancellationToken))?.Kind == TextExtractionKind.Extracted;

        MediaInfo? info = null;
        if (_options.CurrentValue.IndexAssetMetadata)
        {
            info = await LoadInfoAsync(media, cancellationToken);
        }

        return new MediaExtractResult(extractedTextSidecar, info);
    }

    private async Task<TextExtraction?> ExtractTextAsync(IContentMedia media, CancellationToken cancellationToken)
    {
        var result = await _textExtractor.ExtractTextAsync(media, cancellationToken: cancellationToken);
        // Only an Extracted result that carries a non-null extract is written. Every other result
        // leaves the sidecar unchanged.
        if (result is { Kind: TextExtractionKind.Extracted, Extract: { } extract })
        {
            await _sidecarStore.WriteTextAsync(media, extract, cancellationToken);
        }

        return result;
    }
}
