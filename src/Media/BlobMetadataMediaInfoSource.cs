/*
 * Reads and caches per-media index information in blob metadata: image dimensions, a text state
 * under "optigraph_t", and the text itself, either inline or in a side file written by
 * MediaSidecarStore. The public methods all go through FillAsync, which gathers metadata updates,
 * writes them with an ETag check through WriteAsync, and returns a BlobRead describing the
 * outcome. The save path first extracts text and writes the side file, then fills the metadata, so
 * reads find a text state and skip extraction. Concurrent blob changes are merged through
 * RemainingUpdates, and failed reads or writes are logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Configuration;

namespace Dalnonix.Graph.Cms.Media;

internal sealed partial class BlobMetadataMediaInfoSource(
    MediaSidecarStore sidecarStore,
    MediaTextExtractor textExtractor,
    IOptionsMonitor<GraphCmsOptions> options,
    ILogger<BlobMetadataMediaInfoSource> logger)
{
    /// <summary>
    /// All keys that describe the text; RemainingUpdates drops them together when the text yields
    /// to another writer's state.
    /// </summary>
    private static readonly string[] TextKeys = ["optigraph_t", "optigraph_x", "optigraph_ts", "optigraph_tt", "optigraph_tl"];

    /// <summary>
    /// TextFill.None never touches the text keys, but a missing image dimension is still read and
    /// written here; null means the blob has no properties.
    /// </summary>
    public async Task<MediaInfo?> LoadInfoAsync(IContentMedia media, IBlobMetadataAccess access, CancellationToken cancellationToken = default)
    {
        return (await ReadAsync(media, access, TextFill.None, null, null, cancellationToken))?.Info;
    }

    /// <summary>
    /// OnRead fills only an unset text state, so a state "m" is trusted here and only re-examined
    /// on save.
    /// </summary>
    public async Task<MediaTextRead> ReadTextAsync(IContentMedia media, IBlobMetadataAccess access, int maxSize, CancellationToken cancellationToken = default)
    {
        var read = await ReadAsync(media, access, TextFill.OnRead, null, maxSize, cancellationToken);
        if (read is null)
            return MediaTextRead.NoText;

        // Example: maxSize 1000 and a 2000-byte blob give fillIsSuppressed, so no text is read and
        // the blob size is returned instead.
        if (read.TooLarge)
            return new MediaTextRead(null, read.Info, read.Info.Size ?? 0, false);

        // The sidecar already failed during the fill, so ResolveTextAsync is not called and the
        // failure flag is passed on.
        if (read.SidecarReadFailed)
            return new MediaTextRead(null, read.Info, null, true);

        var (text, readFailed) = await ResolveTextAsync(media, read, cancellationToken);

        return new MediaTextRead(text, read.Info, null, readFailed);
    }

    /// <summary>
    /// Save path: returns MediaExtractResult.None when the blob has no properties, otherwise
    /// extracts text if the state needs it and reports whether text was extracted.
    /// </summary>
    public async Task<MediaExtractResult> ExtractAsync(IContentMedia media, IBlobMetadataAccess access, CancellationToken cancellationToken = default)
    {
        var properties = await access.GetPropertiesAsync(cancellationToken);
        if (properties is null)
            return MediaExtractResult.None;

        var maxSize = options.CurrentValue.ExtractTextFromMediaDataMaxSize;
        TextExtraction? extraction = null;

        // The sidecar is read before extracting: an existing sidecar spares extracting the binary again on every save.
        (Extract? Extract, Uri? Location)? sidecar = null;
        // Extraction runs only for blobs within the size limit whose state is unset or "m"; for
        // example, a state "i" skips both the sidecar and the extractor.
        if (properties.Length <= maxSize && NeedsTextFill(properties.Metadata.GetValueOrDefault("optigraph_t"), TextFill.OnSave))
        {
            sidecar = await sidecarStore.ReadTextAsync(media, cancellationToken);
            // Only a sidecar without an extract leads to extracting the binary; a found extract is
            // handed to FillAsync, whose default branch reuses it through ??= instead of reading
            // again.
            if (sidecar.Value.Extract is null)
                extraction = await ExtractTextAsync(media, properties.Length, cancellationToken);
        }

        // maxSize is passed as the text limit too, so an oversized blob gets no text state on this
        // path either.
        var read = await FillAsync(media, access, properties, TextFill.OnSave, extraction, sidecar, maxSize, cancellationToken);

        // The write of an extracted text was refused or lost a race: it is tried once more against the current metadata
        // before a warning is logged.
        if (extraction?.Kind == TextExtractionKind.Extracted && !read.Written)
        {
            // The retry passes no sidecar; the Extracted branch does not use it, and the
            // extraction result is written again against the fresh ETag.
            var current = await access.GetPropertiesAsync(cancellationToken);
            if (current is not null)
                read = await FillAsync(media, access, current, TextFill.OnSave, extraction, null, maxSize, cancellationToken);

            if (!read.Written)
                LogTextStateNotWritten(logger, media.ContentLink);
        }

        // True only when this call produced an extracted text, not when the text came from an
        // existing sidecar.
        return new MediaExtractResult(extraction?.Kind == TextExtractionKind.Extracted, read.Info);
    }

    /// <summary>
    /// Extracts the text of a binary, writes it to the sidecar when that succeeds, and returns the extraction result.
    /// </summary>
    private async Task<TextExtraction> ExtractTextAsync(IContentMedia media, long length, CancellationToken cancellationToken)
    {
        // The sidecar is written before FillAsync writes a text state that can point to it; a
        // NoText or NoResult outcome writes no sidecar.
        var extraction = await textExtractor.ExtractTextAsync(media, length, cancellationToken);
        if (extraction is { Kind: TextExtractionKind.Extracted, Extract: var extracted } && extracted is not null)
            await sidecarStore.WriteTextAsync(media, extracted, cancellationToken);

        return extraction;
    }

    /// <summary>
    /// Returns null when the blob has no properties, which callers map to no info or no text.
    /// </summary>
    private async Task<BlobRead?> ReadAsync(IContentMedia media, IBlobMetadataAccess access, TextFill fill, TextExtraction? extraction, long? maxTextSize, CancellationToken cancellationToken)
    {
        var properties = await access.GetPropertiesAsync(cancellationToken);
        return properties is null ? null : await FillAsync(media, access, properties, fill, extraction, null, maxTextSize, cancellationToken);
    }

    /// <summary>
    /// Collects updates in a case-insensitive dictionary, writes them only when there are any, and
    /// reports the resulting metadata together with what was read and whether the write went
    /// through.
    /// </summary>
    private async Task<BlobRead> FillAsync(IContentMedia media, IBlobMetadataAccess access, BlobProperties properties, TextFill fill, TextExtraction? extraction, (Extract? Extract, Uri? Location)? sidecar, long? maxTextSize, CancellationToken cancellationToken)
    {
        var metadata = properties.Metadata;
        var updates = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        // Dimensions are read at most once per blob: any stored value, including "x", stops
        // further reads.
        if (options.CurrentValue.IndexAssetMetadata && media is IContentImage && !metadata.ContainsKey("optigraph_dim"))
        {
            var dimension = await ImageDimensionReader.ReadAsync(media.BinaryData, properties.Length, cancellationToken);
            // A null result writes nothing, so the next call tries again; unknown width or height
            // is recorded as "x" so the binary is not scanned repeatedly.
            if (dimension is not null)
                updates["optigraph_dim"] = dimension.Value.Item1 is { } imageWidth && dimension.Value.Item2 is { } imageHeight
                    ? MediaBlobMetadata.FormatDimensions(imageWidth, imageHeight)
                    : "x";
        }

        // The text is not filled for a blob larger than the text limit. The state is left unset, so a later read or save
        // can still fill it.
        bool fillIsSuppressed = maxTextSize is { } maximum && properties.Length > maximum;
        Extract? loadedExtract = null;
        var sidecarRead = false;
        var sidecarReadFailed = false;
        Uri? textLocation = null;
        // TextFill.None or an oversized blob leaves every text key as it is.
        if (fill != TextFill.None && !fillIsSuppressed)
        {
            switch (extraction?.Kind)
            {
                // NoResult writes no state, so the unset state makes the next save try extraction
                // again.
                case TextExtractionKind.NoResult:
                    break;
                case TextExtractionKind.Extracted:
                    // The default sidecar URI is given, and SetSidecarState does not store it in
                    // "optigraph_ts" because it equals the default.
                    textLocation = MediaSidecarStore.BuildBlobUri(media, "ExtractedMediaInformation");
                    AddTextUpdates(updates, media, extraction.Extract, textLocation);
                    break;
                case TextExtractionKind.NoText:
                    // A non-null Extract is passed, so the state cannot become "m" and the no-text
                    // outcome is recorded instead.
                    AddTextUpdates(updates, media, new Extract(), null);
                    break;
                default:
                {
                    // No extraction on this path: when the text state still has to be filled, the sidecar fills it.
                    if (!NeedsTextFill(metadata.GetValueOrDefault("optigraph_t"), fill))
                        break;

                    // Set before the try, so SidecarRead is also true when the read fails;
                    // ReadTextAsync checks SidecarReadFailed first.
                    sidecarRead = true;
                    try
                    {
                        // Reuses the sidecar that ExtractAsync already read, avoiding a second
                        // read on the save path.
                        sidecar ??= await sidecarStore.ReadTextAsync(media, cancellationToken);
                        loadedExtract = sidecar.Value.Extract;
                        textLocation = sidecar.Value.Location;
                        // A null extract here records state "m", meaning the sidecar held no text.
                        AddTextUpdates(updates, media, loadedExtract, textLocation);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        // A single failed sidecar read must not turn a paged content index into an error. No state is written,
                        // so the next read tries again instead of trusting an empty text.
                        LogSidecarReadFailed(logger, exception, media.ContentLink);
                        sidecarReadFailed = true;
                    }

                    break;
                }
            }
        }

        // Stays true when there is nothing to write, so callers see no failure in that case.
        var written = true;
        if (updates.Count > 0)
        {
            // A text taken from the sidecar or a no-text result yields to a text state that another writer set in between.
            bool textIsFullyResolved = sidecarRead || extraction?.Kind == TextExtractionKind.NoText;
            (var resultMetadata, written) = await WriteAsync(media, access, properties, updates, textIsFullyResolved, fill, textLocation, cancellationToken);
            // Either the merged metadata or the blob's current metadata, so the returned info
            // matches what was stored or attempted.
            metadata = resultMetadata;
        }

        MediaBlobMetadata.TryParseDimensions(metadata.GetValueOrDefault("optigraph_dim"), out var width, out var height);

        // The dimensions are final unless the media is an image that has none stored yet.
        var dimensionFinal = media is not IContentImage || metadata.ContainsKey("optigraph_dim");
        return new BlobRead(new MediaInfo(properties.Length, width, height, dimensionFinal), metadata, loadedExtract, sidecarRead, sidecarReadFailed, fillIsSuppressed, written);
    }

    /// <summary>
    /// Example: state null needs filling for OnRead and OnSave; state "m" only for OnSave; any
    /// other state, and TextFill.None, never.
    /// </summary>
    private static bool NeedsTextFill(string? state, TextFill fill)
    {
        return fill != TextFill.None
            && (state is null || (fill == TextFill.OnSave && state == "m"));
    }

    /// <summary>
    /// The four companion keys are first set to null, which Merge turns into removals, so values of
    /// an earlier state cannot survive next to the new one.
    /// </summary>
    private static void AddTextUpdates(Dictionary<string, string?> updates, IContentMedia media, Extract? extract, Uri? location)
    {
        updates["optigraph_x"] = null;
        updates["optigraph_ts"] = null;
        updates["optigraph_tt"] = null;
        updates["optigraph_tl"] = null;

        if (extract is null)
        {
            updates["optigraph_t"] = "m";
            return;
        }

        // An unsafe type or language keeps the null set above, so the key is removed rather than
        // stored.
        SetIfSafe(updates, "optigraph_tt", extract.Type);
        SetIfSafe(updates, "optigraph_tl", extract.Language);

        if (string.IsNullOrEmpty(extract.Text))
        {
            updates["optigraph_t"] = "n";
            return;
        }

        // Text that TryEncode cannot fit within the 4096 limit goes to the sidecar state instead
        // of the metadata.
        if (MediaTextEncoding.TryEncode(extract.Text, MediaBlobMetadata.InlineTextCap, out var encoded))
        {
            updates["optigraph_t"] = "i";
            updates["optigraph_x"] = encoded;
        }
        else
        {
            SetSidecarState(updates, media, location);
        }
    }

    /// <summary>
    /// Marks the blob metadata as "sidecar". The location of the sidecar is stored in "optigraph_ts" only when it differs
    /// from the default sidecar location and is safe as a metadata value.
    /// </summary>
    private static void SetSidecarState(Dictionary<string, string?> updates, IContentMedia media, Uri? location)
    {
        updates["optigraph_t"] = "s";
        updates["optigraph_x"] = null;
        // An omitted location makes ResolveTextAsync fall back to the default sidecar URI, which
        // gives the same result for the default case.
        if (location is not null
            && location != MediaSidecarStore.BuildBlobUri(media, "ExtractedMediaInformation")
            && MediaBlobMetadata.IsSafeLocation(location.AbsoluteUri))
        {
            updates["optigraph_ts"] = location.AbsoluteUri;
        }
    }

    /// <summary>
    /// Writes the updates and returns the resulting metadata of the blob and whether it was stored. When the blob changed since
    /// it was read, the remaining updates are merged with the current metadata and written once more; when the blob provider
    /// refuses an inline text, the update is retried with the sidecar state. When nothing could be written, the merged metadata
    /// is still returned.
    /// </summary>
    private async Task<(IReadOnlyDictionary<string, string> Metadata, bool Written)> WriteAsync(IContentMedia media, IBlobMetadataAccess access, BlobProperties properties, Dictionary<string, string?> updates, bool textIsFill, TextFill fill, Uri? textLocation, CancellationToken cancellationToken)
    {
        // Returned even when this write and the retry fail.
        var merged = Merge(properties.Metadata, updates);

        try
        {
            // Conditional on the ETag read with the properties, so a blob changed since then is
            // not overwritten.
            if (await access.TrySetMetadataAsync(merged, properties.ETag, cancellationToken))
                return (merged, true);

            var current = await access.GetPropertiesAsync(cancellationToken);
            if (current is not null)
            {
                // Example: another writer stored "optigraph_dim" and a state "i" while this call
                // had only read the sidecar; the text keys and the dimension drop out and nothing
                // remains to write.
                var remaining = RemainingUpdates(updates, current.Metadata, textIsFill, fill);
                // Nothing left to write counts as written, and the other writer's metadata is
                // returned.
                if (remaining.Count == 0)
                    return (current.Metadata, true);

                // Only one retry is made; a second ETag conflict falls through to the log and
                // returns not written.
                var retry = Merge(current.Metadata, remaining);
                if (await access.TrySetMetadataAsync(retry, current.ETag, cancellationToken))
                    return (retry, true);
            }

            LogMetadataNotWritten(logger, media.ContentLink, "The blob changed during the write.");
        }
        catch (ArgumentException exception) when (updates.GetValueOrDefault("optigraph_t") == "i")
        {
            // A custom provider may have a more restrictive value limit than the one used here. The inline text is an
            // optimization, so a rejection degrades to the sidecar instead of failing the whole update.
            LogInlineTextRefused(logger, media.ContentLink, exception.Message);
            // The copy keeps the caller's updates untouched; its state becomes "s", so this catch
            // cannot match the recursive call again and the recursion ends after one step.
            var retry = new Dictionary<string, string?>(updates, StringComparer.OrdinalIgnoreCase);
            SetSidecarState(retry, media, textLocation);
            // Retries against the originally read properties and ETag, with the same conflict
            // handling as the first write.
            return await WriteAsync(media, access, properties, retry, textIsFill, fill, textLocation, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            LogMetadataWriteFailed(logger, exception, media.ContentLink);
        }

        // The merged metadata is returned although it was not stored, so callers still see the
        // values that were computed.
        return (merged, false);
    }

    /// <summary>
    /// The updates that still have to be written after the blob was changed in between. A dimension that the other writer set
    /// is not written again, and when the text yields, a text state that the other writer already decided is left to it.
    /// </summary>
    private static Dictionary<string, string?> RemainingUpdates(Dictionary<string, string?> updates, IReadOnlyDictionary<string, string> current, bool textIsFill, TextFill fill)
    {
        // Copied so the original updates stay unchanged for the caller.
        var remaining = new Dictionary<string, string?>(updates, StringComparer.OrdinalIgnoreCase);
        if (current.ContainsKey("optigraph_dim"))
            remaining.Remove("optigraph_dim");

        // Only yielding text is dropped, and only when the current state no longer needs filling
        // under the same TextFill rule used for the first fill.
        if (textIsFill && !NeedsTextFill(current.GetValueOrDefault("optigraph_t"), fill))
            foreach (var textKey in TextKeys)
                remaining.Remove(textKey);

        return remaining;
    }

    /// <summary>
    /// Returns the text of a <see cref="BlobRead"/> and whether reading the sidecar failed. The value of "optigraph_t"
    /// decides where the text is: in the metadata, in the sidecar, or nowhere.
    /// </summary>
    private async Task<(string? Text, bool ReadFailed)> ResolveTextAsync(IContentMedia media, BlobRead read, CancellationToken cancellationToken)
    {
        // The sidecar was already read while the text state was filled.
        if (read.SidecarRead)
            return (read.SidecarText?.Text, false);

        var metadata = read.Metadata;
        switch (metadata.GetValueOrDefault("optigraph_t"))
        {
            case "i":
            {
                // An inline text that cannot be decoded falls back to the sidecar.
                if (MediaTextEncoding.TryDecode(metadata.GetValueOrDefault("optigraph_x"), out var text))
                    return (text, false);

                break;
            }
            case "n":
                // State "n" means the media has no text, which is returned as an empty string
                // rather than null.
                return (string.Empty, false);
            case "m":
                // State "m" returns null without reading, since the sidecar held no text when the
                // state was written.
                return (null, false);

            // "s", and any other state: the sidecar is the only source of the text.
        }

        // A stored absolute location wins; a missing or unparsable value falls back to the default
        // sidecar URI.
        var location = metadata.TryGetValue("optigraph_ts", out var locationValue) && Uri.TryCreate(locationValue, UriKind.Absolute, out var absolute)
            ? absolute
            : MediaSidecarStore.BuildBlobUri(media, "ExtractedMediaInformation");

        try
        {
            var extract = await sidecarStore.ReadTextAsync(location, cancellationToken);
            return (extract?.Text, false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A single failed sidecar read must not turn a paged content index into an error. The item is indexed without
            // text; the text state is not written, so the next read tries again instead of trusting an empty text.
            LogTextReadFailed(logger, exception, media.ContentLink);
            return (null, true);
        }
    }

    /// <summary>
    /// Null update values remove keys, other values replace them; keys compare case-insensitively.
    /// </summary>
    private static Dictionary<string, string> Merge(IReadOnlyDictionary<string, string> existing, IReadOnlyDictionary<string, string?> updates)
    {
        var result = new Dictionary<string, string>(existing, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in updates)
        {
            if (value is null)
                result.Remove(key);
            else
                result[key] = value;
        }

        // Every write stamps "optigraph_v", so any merged dictionary differs from the original in
        // at least this key.
        result["optigraph_v"] = "1";
        return result;
    }

    /// <summary>
    /// Leaves the key untouched when the value is not a safe token, which in AddTextUpdates means
    /// the earlier null, so the key is removed.
    /// </summary>
    private static void SetIfSafe(Dictionary<string, string?> updates, string name, string? value)
    {
        if (MediaBlobMetadata.IsSafeToken(value))
            updates[name] = value;
    }

    /// <summary>
    /// A single failed metadata write must not fail the media: the item is still indexed. The metadata is left in place, so
    /// the next read tries again.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not write the Graph metadata of the binary of media '{ContentLink}'.")]
    private static partial void LogMetadataWriteFailed(ILogger logger, Exception exception, ContentReference contentLink);

    /// <summary>
    /// The blob provider declined the inline text, for example because a custom provider has a smaller value limit, so the
    /// text state is written as "sidecar".
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "The blob provider refused the inline text of media '{ContentLink}', so the text state is 'sidecar': {Reason}")]
    private static partial void LogInlineTextRefused(ILogger logger, ContentReference contentLink, string reason);

    /// <summary>
    /// The blob changed during the write and the retry against the current metadata did not go through either.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Did not write the Graph metadata of the binary of media '{ContentLink}': {Reason}")]
    private static partial void LogMetadataNotWritten(ILogger logger, ContentReference contentLink, string reason);

    /// <summary>
    /// A single failed sidecar read must not fail a whole content event: the item is indexed without its text. The text state is
    /// not written, so the next read tries the sidecar again instead of trusting an empty text.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not read the text sidecar of media '{ContentLink}'. The text state is not written, so the next read tries again.")]
    private static partial void LogSidecarReadFailed(ILogger logger, Exception exception, ContentReference contentLink);

    /// <summary>
    /// The text was extracted, but its text state could not be written, so the extraction is repeated on the next save.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "The text of media '{ContentLink}' was extracted, but its text state could not be written. The text is indexed after the next save.")]
    private static partial void LogTextStateNotWritten(ILogger logger, ContentReference contentLink);

    /// <summary>
    /// Used when resolving the text after the fill, while LogSidecarReadFailed covers a failed read
    /// during the fill.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not read the text sidecar of media '{ContentLink}'. The media item is indexed without text.")]
    private static partial void LogTextReadFailed(ILogger logger, Exception exception, ContentReference contentLink);

    /// <summary>
    /// Result of FillAsync: info and resulting metadata, the extract loaded from the sidecar,
    /// whether the sidecar was read or failed, whether the text limit suppressed the fill, and
    /// whether the write went through.
    /// </summary>
    private sealed record BlobRead(MediaInfo Info, IReadOnlyDictionary<string, string> Metadata, Extract? SidecarText, bool SidecarRead, bool SidecarReadFailed, bool TooLarge, bool Written);

    /// <summary>
    /// None never fills text; OnRead fills only an unset state; OnSave also refills state "m".
    /// </summary>
    private enum TextFill
    {
        None,
        OnRead,
        OnSave,
    }
}
