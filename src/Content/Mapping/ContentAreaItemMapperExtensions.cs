/*
 * Source-generated logging helpers for the content area item mapper, written as extension methods
 * on ILogger<ContentAreaItemMapper> so that call sites read as logger.MissingDependency(...). Each
 * partial method gets its body from the LoggerMessage generator, which binds every {placeholder}
 * in the message to the parameter of the same name. Order therefore doesn't matter, but renaming a
 * parameter or a placeholder on its own breaks that binding. Filtered personalized items, circular
 * references and expired content log at Debug; missing references, missing content types and
 * expansion depth limits log at Information.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping
{
    internal static partial class ContentAreaItemMapperExtensions
    {
        /// <summary>
        /// The segments argument is an IEnumerable&lt;string&gt; rather than a pre-joined string,
        /// so the logging formatter renders the collection itself.
        /// </summary>
        [LoggerMessage(
            EventId = 438647907,
            Level = LogLevel.Debug,
            Message = "Personalized segments '{segments}' in content area '{contentAreaKey}' for content reference '{contentReference}' were filtered")]
        public static partial void FilteredPersonalizedItem(this ILogger<ContentAreaItemMapper> logger, IEnumerable<string> segments, string contentAreaKey, PublicContentReference contentReference);

        /// <summary>
        /// Parameter order differs from placeholder order in the message (reference is printed
        /// first but passed third), which works because binding is by name.
        /// </summary>
        [LoggerMessage(
            EventId = 233187438,
            Level = LogLevel.Information,
            Message = "Referenced item '{reference}' in language '{language}' in content area '{contentAreaKey}' could not be loaded for content '{currentContent}'")]
        public static partial void MissingDependency(this ILogger<ContentAreaItemMapper> logger, string contentAreaKey, string language, PublicContentReference reference, string currentContent);

        /// <summary>
        /// SkipEnabledCheck makes the generated body log without first checking whether Information
        /// is enabled, so any such check is left to the caller.
        /// </summary>
        [LoggerMessage(
            EventId = 1244368840,
            Level = LogLevel.Information,
            Message = "Referenced item '{reference}' in content area '{contentAreaKey}' of type '{contentTypeId}' could not be loaded for content '{currentContent}'",
            SkipEnabledCheck = true)]
        public static partial void MissingContentType(this ILogger<ContentAreaItemMapper> logger, string contentAreaKey, PublicContentReference reference, int contentTypeId, string currentContent);

        [LoggerMessage(
            EventId = 1673929191,
            Level = LogLevel.Debug,
            Message = "Circular dependency detected in content area '{contentAreaKey}' for content '{contentReference}'")]
        public static partial void CircularDependencyDetected(this ILogger<ContentAreaItemMapper> logger, string contentAreaKey, PublicContentReference contentReference);

        /// <summary>
        /// Shares its template with MaxLevelsOfExpandingPagesReached apart from the final word, but
        /// has its own EventId, so the two depth limits can be told apart.
        /// </summary>
        [LoggerMessage(
            EventId = 735755227,
            Level = LogLevel.Information,
            Message = "Reached the max level of '{maxLevels}' in content area '{contentAreaKey}' on '{contentReference}' when expanding content")]
        public static partial void MaxLevelsOfExpandingReached(this ILogger<ContentAreaItemMapper> logger, string contentAreaKey, PublicContentReference contentReference, int maxLevels);
        [LoggerMessage(
            EventId = 1308237197,
            Level = LogLevel.Information,
            Message = "Reached the max level of '{maxLevels}' in content area '{contentAreaKey}' on '{contentReference}' when expanding pages")]
        public static partial void MaxLevelsOfExpandingPagesReached(this ILogger<ContentAreaItemMapper> logger, string contentAreaKey, PublicContentReference contentReference, int maxLevels);


        /// <summary>
        /// Only the key string is logged here, not a content reference.
        /// </summary>
        [LoggerMessage(
            EventId = 2058627815,
            Level = LogLevel.Debug,
            Message = "The content {key} is expired.")]
        public static partial void ContentIsExpired(this ILogger<ContentAreaItemMapper> logger, string key);
    }
}
