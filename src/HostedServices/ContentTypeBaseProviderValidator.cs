/*
 * Runs once when the host starts and rejects invalid custom content type base providers before the
 * application serves requests. Each injected provider is checked for targeting a built-in base,
 * for a model type that is not IContentData and for a reserved definition name. The whole set is
 * then checked for shared bases and shared definition names. Failures are gathered instead of
 * stopping at the first one, and an exception thrown from StartAsync stops host startup.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.VisualBuilder;
using Microsoft.Extensions.Hosting;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using static Dalnonix.Graph.Cms.ContentTypes.Models.GlobalContracts;


namespace Dalnonix.Graph.Cms.HostedServices;

/// <summary>
/// Validates custom <see cref="IContentTypeBaseProvider"/> instances at startup
/// to enforce naming conventions and avoid conflicts with built-in CMS content types.
/// </summary>
internal sealed class ContentTypeBaseProviderValidator : IHostedService
{
    // Built-in CMS-Graph content type definition names that at instance can't be allowed for custom providers if it is of same name.
    private static readonly string[] s_reservedContentTypeDefinitionNames =
    [
        ContentKeys.Content.TypeName,
        ContentKeys.Page.TypeName,
        ContentKeys.Media.TypeName,
        ContentKeys.Video.TypeName,
        ContentKeys.Image.TypeName,
        ContentKeys.Component.TypeName,
        ContentKeys.Folder.TypeName,
        ContentKeys.Experience.TypeName,
        ContentKeys.Section.TypeName,
        Item.Name,
        AssetItem.Name,
        ImageItem.Name,
        ChangesetItem.Name
    ];

    /// <summary>
    /// Snapshot of every registered provider; each per-provider check and both grouping passes read
    /// this same array.
    /// </summary>
    private readonly IContentTypeBaseProvider[] _schemaProviders;

    public ContentTypeBaseProviderValidator(IEnumerable<IContentTypeBaseProvider> schemaProviders)
    {
        // Copying into an array enumerates the injected sequence once, so Length is available and
        // every pass below sees the same provider instances.
        _schemaProviders = [.. schemaProviders];
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // With no custom providers there is nothing to validate or compare, so startup continues
        // at once.
        if (_schemaProviders.Length == 0)
        {
            return Task.CompletedTask;
        }

        // Only built-in CMS content type bases managed by ContentTypeBaseProvider.
        ContentTypeBase[] reservedContentTypeBases =
        [
            ContentTypeBase.Page,
            ContentTypeBase.Media,
            ContentTypeBase.Video,
            ContentTypeBase.Image,
            ContentTypeBase.Block,
            ContentTypeBase.Folder,
            VisualBuilderContentTypeBase.Experience,
            VisualBuilderContentTypeBase.Section
        ];

        // Errors from all providers and all checks collect here, so one startup reports every
        // problem instead of one per restart.
        var errors = new List<InvalidOperationException>();

        foreach (var provider in _schemaProviders)
        {
            // 1) Cannot target built-in types
            if (reservedContentTypeBases.Contains(provider.Handles))
            {
                errors.Add(new InvalidOperationException(
                    $"The content type base provider '{provider.GetType().FullName}' targets built-in CMS type '{provider.Handles}'. " +
                    $"Custom providers cannot override built-in CMS base types."));
            }

            // 2) BaseContentModelType must implement IContentData
            if (!typeof(IContentData).IsAssignableFrom(provider.BaseContentModelType))
            {
                errors.Add(new InvalidOperationException(
                    $"The content type base provider '{provider.GetType().FullName}' declares {nameof(provider.BaseContentModelType)} '{provider.BaseContentModelType.FullName}' " +
                    $"which does not implement '{nameof(IContentData)}'. The {nameof(provider.BaseContentModelType)} must implement IContentData."));
            }

            // 3) Definition Name cannot use reserved built-in CMS Graph type names
            var definitionName = provider.GetContentTypeDefinition().Name;
            // The comparison ignores case, so a name that differs from a reserved name only in
            // letter case is still rejected.
            if (s_reservedContentTypeDefinitionNames.Contains(definitionName, StringComparer.OrdinalIgnoreCase))
            {
                errors.Add(new InvalidOperationException(
                    $"The content type base provider '{provider.GetType().FullName}' defines a reserved content type definition name '{definitionName}'. " +
                    $"Custom providers cannot use built-in CMS Graph type names."));
            }
        }

        // 4) No duplicate providers for the same ContentTypeBase
        var duplicatesByHandles = _schemaProviders
            .GroupBy(p => p.Handles)
            .Where(g => g.Count() > 1)
            .ToList();

        // Each group holds every provider that shares one Handles value; a group of three
        // providers produces a single error listing all three type names.
        foreach (var group in duplicatesByHandles)
        {
            errors.Add(new InvalidOperationException(
                $"Multiple content type base providers target the same content type base: {group.Key}. " +
                $"Only one provider per ContentTypeBase is allowed. Providers: {string.Join(", ", group.Select(p => p.GetType().FullName))}"));
        }

        // 5) No duplicate ContentTypeDefinitionNames
        var duplicatesByDefinitionName = _schemaProviders
            .GroupBy(p => p.GetContentTypeDefinition().Name, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .ToList();

        // Grouping ignores case here too, so two providers named "Product" and "product" count as
        // a clash; GetContentTypeDefinition runs again here, twice per provider in total.
        foreach (var group in duplicatesByDefinitionName)
        {
            errors.Add(new InvalidOperationException(
                $"Multiple content type base providers define the same content type definition name: '{group.Key}'. " +
                $"Each provider must have a unique definition name. Providers: {string.Join(", ", group.Select(p => p.GetType().FullName))}"));
        }

        if (errors.Count == 1)
        {
            // Prefer throwing the single exception directly so callers see a simple message.
            throw errors.First();
        }

        // The inner exceptions keep the order in which they were collected: the per-provider
        // checks in provider order first, then duplicate bases, then duplicate names.
        if (errors.Count > 1)
        {
            throw new AggregateException($"Multiple {nameof(IContentTypeBaseProvider)} instances are invalid. See inner exceptions for details.", errors);
        }

        // Reached only when every check passed.
        return Task.CompletedTask;
    }

    /// <summary>
    /// StartAsync acquires nothing, so stopping has nothing to release.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
