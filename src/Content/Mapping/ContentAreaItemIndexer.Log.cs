/*
 * Declares source-generated logging methods that ContentAreaItemIndexer uses to record
 * content-area items it drops or cannot expand. Each method is an extension on that indexer's
 * typed logger. Message placeholders bind to parameters by name, so parameter order need not match
 * message order.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping;

#pragma warning disable S125
#pragma warning disable IDE0055
#pragma warning disable MA0179

internal static partial class ContentAreaItemIndexerExtensions
{
    /// <summary>
    /// Logs at Information level when an item's personalization segments caused it to be left out
    /// of the content area.
    /// </summary>
    [LoggerMessage(
    EventId = 438647907,
    Level = LogLevel.Information,
    Message = "Personalized segments '{segments}' in contentarea '{contentAreaKey}' for content reference '{contentReference}' was filtered")]
    public static partial void FilteredPersonalizedItem(
        this ILogger<ContentAreaItemIndexer> logger,
        IEnumerable<string> segments,
        string contentAreaKey,
        PublicContentReference contentReference);

    /// <summary>
    /// Logs a referenced item that would not load in the given language. Here the message names the
    /// reference first, though the parameter list starts with the area key.
    /// </summary>
    [LoggerMessage(
        EventId = 233187438,
        Level = LogLevel.Information,
        Message = "Referenced item '{reference}' in language '{language}' in contentarea '{contentAreaKey}' could not be loaded for content '{currentContent}'")]
    public static partial void MissingDependency(
        this ILogger<ContentAreaItemIndexer> logger,
        string contentAreaKey,
        string language,
        PublicContentReference reference,
        string currentContent);

    /// <summary>
    /// Logs a referenced item that could not be loaded for the named content type.
    /// </summary>
    [LoggerMessage(
        EventId = 1244368840,
        Level = LogLevel.Information,
        Message = "Referenced item '{reference}' in contentarea '{contentAreaKey}' of type '{contentType}' could not be loaded for content '{currentContent}'")]
    public static partial void MissingContentType(
        this ILogger<ContentAreaItemIndexer> logger,
        string contentAreaKey,
        PublicContentReference reference,
        string contentType,
        string currentContent);

    /// <summary>
    /// Logs at Warning level, unlike the load failures, when expanding a content area reaches a
    /// reference that is already being expanded.
    /// </summary>
    [LoggerMessage(
        EventId = 1673929191,
        Level = LogLevel.Warning,
        Message = "Circular dependency detected in contentarea '{contentAreaKey}' for content reference '{contentReference}'")]
    public static partial void CircularDependencyDetected(
        this ILogger<ContentAreaItemIndexer> logger,
        string contentAreaKey,
        PublicContentReference contentReference);

    /// <summary>
    /// Logs at Warning level when expansion stops because the maxLevels nesting depth was reached.
    /// </summary>
    [LoggerMessage(
        EventId = 735755227,
        Level = LogLevel.Warning,
        Message = "Reached the max level of '{maxLevels}' in contentarea '{contentAreaKey}' for content reference '{contentReference}' to expand")]
    public static partial void MaxLevelsOfExpandingReached(
        this ILogger<ContentAreaItemIndexer> logger,
        string contentAreaKey,
        PublicContentReference contentReference,
        int maxLevels);

    /// <summary>
    /// Takes only the content key, with no area or reference context.
    /// </summary>
    [LoggerMessage(
        EventId = 2058627815,
        Level = LogLevel.Information,
        Message = "The content {key} is expired.")]
    public static partial void ContentIsExpired(
        this ILogger<ContentAreaItemIndexer> logger,
        string key);
}
