/*
 * Stores extracted text and metadata as JSON blobs in the same container as a media binary, each
 * named {blobName}_{last segment of the binary ID}.json. Text reads try that key first and fall
 * back to the key older versions built from the content reference. Metadata reads and all writes
 * use only the current key. Each value is wrapped in a small record before it is serialized.
 * Missing, unreadable or null content reaches callers as null rather than as an exception.
 */
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using Dalnonix.Graph.Cms.Client.Models;
using System.Text.Json;

namespace Dalnonix.Graph.Cms.Media
{
    /// <summary>
    /// Read/write access for the JSON sidecar blobs stored next to media binaries.
    /// </summary>
    internal sealed class MediaSidecarStore
    {
        /// <summary>
        /// Both names are part of every sidecar key, so changing either leaves existing sidecars
        /// unreachable and their extracts are treated as missing.
        /// </summary>
        internal const string ExtractMediaBlobName = "ExtractedMediaInformation";
        internal const string ExtractMetadataBlobName = "ExtractedMetadata";

        private readonly IBlobFactory _blobFactory;

        public MediaSidecarStore(IBlobFactory blobFactory)
        {
            _blobFactory = blobFactory;
        }

        /// <summary>
        /// Reads a cached extract JSON blob.
        /// Returns (null, null) if the blob is missing, unreadable, or deserializes to null.
        /// </summary>
        public async Task<(Extract Extract, Uri BlobLocation)> ReadTextAsync(
            IContentMedia media,
            CancellationToken cancellationToken = default)
        {
            var blob = await GetTextBlobAsync(media, cancellationToken);
            if (blob is null)
            {
                return (null, null);
            }

            var extract = await ReadTextAsync(blob, cancellationToken);

            // A blob whose JSON holds no extract yields (null, null), so a caller never receives a
            // location without an extract.
            return extract is null ? (null, null) : (extract, blob.ID);
        }

        /// <summary>
        /// Reads extracted media information from the specified blob.
        /// </summary>
        /// <param name="location">The blob location.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>An extract, or null if the blob cannot be read or deserializes to null.</returns>
        public async Task<Extract> ReadTextAsync(
            Uri location,
            CancellationToken cancellationToken = default)
        {
            // No existence check is made here; a missing blob shows up as one of the exceptions
            // the private reader turns into null.
            var blob = _blobFactory.GetBlob(location);

            return await ReadTextAsync(blob, cancellationToken);
        }

        public async Task<bool> HasReadableTextAsync(
            IContentMedia media,
            CancellationToken cancellationToken = default)
        {
            // Use a dedicated identifier for the media extract JSON per media asset.
            var location = BuildBlobUri(media, blobName: ExtractMediaBlobName);
            // Only the current key is checked here, not the legacy one, so text stored only under
            // a legacy key counts as unreadable.
            var blob = _blobFactory.GetBlob(location);

            return await ReadTextAsync(blob, cancellationToken) is not null;
        }

        public async Task WriteTextAsync(
            IContentMedia media,
            Extract extract,
            CancellationToken cancellationToken = default)
        {
            // Writes always go to the current key, never to the legacy one.
            var blob = _blobFactory.GetBlob(BuildBlobUri(media, blobName: ExtractMediaBlobName));
            await SerializeAsync(blob, new CachedMediaExtract(extract), cancellationToken);
        }

        /// <summary>
        /// Reads the cached metadata of the media binary.
        /// Metadata is stored as JSON in a separate blob at {container}/ExtractedMetadata_{binaryId}.json
        /// </summary>
        public async Task<MediaMetadata> ReadMetadataAsync(
            IContentMedia media,
            CancellationToken cancellationToken = default)
        {
            // Without a binary there is no ID to build the key from, so null is returned before
            // BuildBlobUri is reached.
            if (media.BinaryData is null)
            {
                return null;
            }

            // Use a dedicated identifier for the metadata JSON per media asset.
            var blobLocation = BuildBlobUri(media, blobName: ExtractMetadataBlobName);
            var blob = _blobFactory.GetBlob(blobLocation);

            if (!await blob.ExistsAsync(cancellationToken))
            {
                return null;
            }

            // Any exception while opening or parsing, of any type, yields null; unlike the text
            // reader, this catch does not filter by exception type.
            try
            {
                using var stream = await blob.OpenReadAsync(cancellationToken);
                var cachedExtract = await JsonSerializer.DeserializeAsync<CachedMetadataExtract>(
                    stream,
                    cancellationToken: cancellationToken);

                // A JSON null and an object without Metadata both come back as null.
                return cachedExtract?.Metadata;
            }
            catch
            {
                // If deserialization fails, return null to trigger re-extraction
                return null;
            }
        }

        /// <summary>
        /// Writes metadata to its sidecar blob.
        /// </summary>
        public async Task WriteMetadataAsync(
            IContentMedia media,
            MediaMetadata metadata,
            CancellationToken cancellationToken = default)
        {
            var blob = _blobFactory.GetBlob(BuildBlobUri(media, blobName: ExtractMetadataBlobName));
            await SerializeAsync(blob, new CachedMetadataExtract(metadata), cancellationToken);
        }

        private async Task<Blob> GetTextBlobAsync(
            IContentMedia media,
            CancellationToken cancellationToken)
        {
            if (media.BinaryData is null)
            {
                return null;
            }

            var location = BuildBlobUri(media, blobName: ExtractMediaBlobName);
            var blob = _blobFactory.GetBlob(location);
            // The current key wins when both blobs exist, so the legacy blob is read only until
            // text is written under the current key.
            if (await blob.ExistsAsync(cancellationToken))
            {
                return blob;
            }

            // Files written by older versions keep their keys.
            var legacyLocation = BuildLegacyBlobUri(media, blobName: ExtractMediaBlobName);
            var legacyBlob = _blobFactory.GetBlob(legacyLocation);

            return await legacyBlob.ExistsAsync(cancellationToken) ? legacyBlob : null;
        }

        private static async Task<Extract> ReadTextAsync(Blob blob, CancellationToken cancellationToken)
        {
            try
            {
                using var stream = await blob.OpenReadAsync(cancellationToken);
                var cachedExtract = await JsonSerializer.DeserializeAsync<CachedMediaExtract>(
                    stream,
                    cancellationToken: cancellationToken);

                // Exceptions outside the listed types, cancellation included, propagate to the
                // caller.
                return cachedExtract?.ExtractedValue;
            }
            catch (Exception ex) when (
                ex is BlobNotFoundException or FileNotFoundException or DirectoryNotFoundException or JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Requires media.BinaryData to be non-null. Only the last path segment of its ID is used,
        /// so an ID ending in /abc.bin with ExtractedMetadata gives
        /// {container}/ExtractedMetadata_abc.bin.json.
        /// </summary>
        internal static Uri BuildBlobUri(IContentMedia media, string blobName = ExtractMediaBlobName)
        {
            return new Uri($"{media.BinaryDataContainer}/{blobName}_{media.BinaryData.ID.Segments.Last()}.json");
        }

        internal static Uri BuildLegacyBlobUri(IContentMedia media, string blobName = ExtractMediaBlobName)
        {
            // The key used by older versions: based on the content reference only.
            return new Uri($"{media.BinaryDataContainer}/{blobName}_{media.ContentLink}.json");
        }

        /// <summary>
        /// Serializes straight into the blob's write stream, which is disposed once serialization
        /// completes.
        /// </summary>
        private static async Task SerializeAsync<T>(Blob blob, T data, CancellationToken cancellationToken)
        {
            using var stream = await blob.OpenWriteAsync(cancellationToken);
            await JsonSerializer.SerializeAsync(stream, data, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// ExtractedValue and Metadata are the JSON property names in stored sidecars. Renaming
        /// either makes existing blobs deserialize with a null value, which the readers report as
        /// missing.
        /// </summary>
        internal sealed record CachedMediaExtract(Extract ExtractedValue);

        internal sealed record CachedMetadataExtract(MediaMetadata Metadata);
    }
}
