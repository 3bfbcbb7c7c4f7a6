/*
 * Defines the log messages written while content types are indexed, as extension methods on
 * ILogger<ContentTypeIndexer>. Each partial method has its body supplied through its LoggerMessage
 * attribute. The attribute fixes the event id, the level and the message template, so call sites
 * pass only the values the template names. The messages cover starting and finishing, a disabled
 * or canceled run, an empty or partly failed run and an unexpected exception.
 */
namespace Dalnonix.Graph.Cms.ContentTypes
{
    using global::Microsoft.Extensions.Logging;

    /// <summary>
    /// List all logging methods used in <see cref="ContentTypeIndexer"/> (as extension methods on <see cref="ILogger"/>).
    /// </summary>
    internal static partial class ContentTypeIndexerExtensions
    {
        /// <summary>
        /// Information entry with no arguments that marks the start of an indexing run.
        /// </summary>
        [LoggerMessage(
            EventId = 2019027787,
            Level = global::Microsoft.Extensions.Logging.LogLevel.Information,
            Message = "Start indexing content types.")]
        public static partial void StartSynchronization(this ILogger<ContentTypeIndexer> logger);

        /// <summary>
        /// Information entry that pairs with StartSynchronization and marks the end of an indexing
        /// run.
        /// </summary>
        [LoggerMessage(
            EventId = 1609319263,
            Level = global::Microsoft.Extensions.Logging.LogLevel.Information,
            Message = "Finished indexing content types.")]
        public static partial void FinishedSynchronization(this ILogger<ContentTypeIndexer> logger);

        /// <summary>
        /// The contentTypes sequence fills the {contentTypes} placeholder, so the entry lists the
        /// names of the types being sent.
        /// </summary>
        [LoggerMessage(
            EventId = 485789422,
            Level = global::Microsoft.Extensions.Logging.LogLevel.Information,
            Message = "Updating content types: {contentTypes}.")]
        public static partial void ContentTypesUpdate(this ILogger<ContentTypeIndexer> logger, global::System.Collections.Generic.IEnumerable<string> contentTypes);

        /// <summary>
        /// Information level rather than Warning, so a switched-off feature is recorded without
        /// being treated as a problem.
        /// </summary>
        [LoggerMessage(
            EventId = 227208433,
            Level = global::Microsoft.Extensions.Logging.LogLevel.Information,
            Message = "Content types indexing is disabled.")]
        public static partial void SynchronizationIsDisabled(this ILogger<ContentTypeIndexer> logger);

        /// <summary>
        /// Warning for a run that stopped early because it was canceled, not because it failed.
        /// </summary>
        [LoggerMessage(
            EventId = 1627309586,
            Level = global::Microsoft.Extensions.Logging.LogLevel.Warning,
            Message = "Content types indexing was canceled.")]
        public static partial void CanceledSynchronization(this ILogger<ContentTypeIndexer> logger);

        /// <summary>
        /// Warning for a run that found nothing to send.
        /// </summary>
        [LoggerMessage(
            EventId = 1373776671,
            Level = global::Microsoft.Extensions.Logging.LogLevel.Warning,
            Message = "No content types to index.")]
        public static partial void NoContentTypesToSynchronize(this ILogger<ContentTypeIndexer> logger);

        /// <summary>
        /// Lists the names of the types that could not be converted, at Warning, so the rest of the
        /// run can go on.
        /// </summary>
        [LoggerMessage(
            EventId = 1635644506,
            Level = global::Microsoft.Extensions.Logging.LogLevel.Warning,
            Message = "Failed to convert content types: {contentTypes}.")]
        public static partial void FailedToConvertContentTypes(this ILogger<ContentTypeIndexer> logger, global::System.Collections.Generic.IEnumerable<string> contentTypes);

        /// <summary>
        /// The exception parameter is attached to the entry as its exception, not formatted into
        /// the message, which has no placeholder for it.
        /// </summary>
        [LoggerMessage(
            EventId = 1068895869,
            Level = global::Microsoft.Extensions.Logging.LogLevel.Error,
            Message = "An error occured during content type indexing.")]
        public static partial void SynchronizationError(this ILogger<ContentTypeIndexer> logger, global::System.Exception exception);
    }
}
