/*
 * Sends a media item's binary to the extraction client and turns the reply into a TextExtraction,
 * with no more than four extractions running at once. The binary's length comes from the caller or
 * from its file info, and files over the configured maximum are skipped. A slot is held only while
 * the binary is read and the client is called, and it is released before the response is
 * inspected. Failures are logged at Information level.
 */
using EPiServer.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.Client.Responses;
using Dalnonix.Graph.Cms.Configuration;

namespace Dalnonix.Graph.Cms.Media
{
    /// <summary>
    /// Extracts text from media binary data, limiting the number of concurrent extractions.
    /// </summary>
    internal sealed partial class MediaTextExtractor : IDisposable
    {
        private readonly ISyncClient _client;
        private readonly ILogger<MediaTextExtractor> _logger;
        private readonly IOptionsMonitor<GraphCmsOptions> _options;

        internal const int MaxConcurrentExtractions = 4;
        /// <summary>
        /// A slot is taken before the try block, so the finally releases only a slot that was
        /// actually acquired.
        /// </summary>
        private readonly SemaphoreSlim _slots = new(MaxConcurrentExtractions, MaxConcurrentExtractions);

        public MediaTextExtractor(ISyncClient client, ILogger<MediaTextExtractor> logger, IOptionsMonitor<GraphCmsOptions> options)
        {
            _client = client;
            _logger = logger;
            _options = options;
        }

        /// <summary>
        /// Returns an extraction result: TextExtraction.NoResult when no extraction could be made,
        /// TextExtraction.NoText when the service reported an error for the file.
        /// </summary>
        public async Task<TextExtraction> ExtractTextAsync(
            IContentMedia media,
            long? length = null,
            CancellationToken cancellationToken = default)
        {
            var binary = media.BinaryData;
            if (binary is null)
            {
                return TextExtraction.NoResult;
            }

            // Cancellation while waiting throws without taking a slot and without logging.
            await _slots.WaitAsync(cancellationToken);

            ValueResponse<Extract> response;
            Extract extract;
            ResponseError responseError;
            try
            {
                if (length is null)
                {
                    // The saved time, in UTC, is the date passed to AsFileInfoAsync; media that is
                    // not change-trackable uses the current time instead.
                    var binaryPublishedDate =
                        (media as IChangeTrackable)?.Saved.ToUniversalTime();
                    var binaryFile = await binary.AsFileInfoAsync(
                        binaryPublishedDate ?? DateTimeOffset.Now,
                        cancellationToken: cancellationToken);
                    if (!binaryFile.Exists)
                    {
                        LogExtractionError(_logger, media.ContentLink, "The binary does not exist.");
                        return TextExtraction.NoResult;
                    }
                    length = binaryFile.Length;
                }

                // Skip files larger than the configured maximum size.
                if (length > _options.CurrentValue.ExtractTextFromMediaDataMaxSize)
                {
                    return TextExtraction.NoResult;
                }

                // The buffer is sized from length, but only the read count goes into the stream,
                // so a short read sends fewer bytes rather than trailing zeros.
                var buffer = new byte[length.Value];
                var read = await binary.ReadAsync(0, buffer, cancellationToken);

                response = await _client.ExtractAsync(
                    new MemoryStream(buffer, 0, read, writable: false), cancellationToken: cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                LogExtractionError(_logger, media.ContentLink, e.Message);
                return TextExtraction.NoResult;
            }
            finally
            {
                _slots.Release();
            }

            // A missing response, a result that is not Ok and an empty value all leave the file
            // undecided, so the result is NoResult rather than NoText.
            if (response?.Result != Result.Ok || response.Value is null)
            {
                LogExtractionError(_logger, media.ContentLink, response?.Error?.Message);
                return TextExtraction.NoResult;
            }

            extract = response.Value;

            responseError = extract.Error;
            if (responseError is not null)
            {
                LogExtractionError(_logger, media.ContentLink, responseError.Message);

                // The service could not extract this file; report it as having no text.
                return TextExtraction.NoText;
            }

            return new TextExtraction(TextExtractionKind.Extracted, extract);
        }

        [LoggerMessage(Level = LogLevel.Information, Message = "Extraction failed for content: {contentLink}. Response message: {errorMessage}")]
        private static partial void LogExtractionError(ILogger logger, ContentReference contentLink, string errorMessage);

        public void Dispose()
        {
            // After disposal, WaitAsync throws ObjectDisposedException, so no further extraction
            // can start.
            _slots.Dispose();
        }
    }
}
