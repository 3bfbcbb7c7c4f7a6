/*
 * Defines a warning that is logged when a content reference cannot be resolved to a URL. The
 * attribute turns the partial method into a log call whose placeholders are filled from the
 * parameters in declaration order.
 */
using EPiServer.Core;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.Content.Mapping;

/// <summary>
/// Strongly typed log messages for <see cref="PublicUrlResolver"/> and its related paths.
/// </summary>
internal static partial class PublicUrlResolverLoggerExtensions
{
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Could not resolve content {ContentReference} from provider '{ProviderName}' in language '{Language}' (permanent link guid: {ContentGuid}). The reference is indexed without a URL.")]
    public static partial void UnresolvedExternalReference(
        this ILogger<PublicUrlResolver> logger,
        ContentReference contentReference,
        string providerName,
        string? language,
        Guid? contentGuid);
}
