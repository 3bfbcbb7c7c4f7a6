/*
 * Supplies the CMS editor menu entries for the GraphiQL tool, the graph portal and a
 * scheduled-jobs journal page. Items are streamed in order. The portal item depends on an async
 * availability check against the current request, and the journal item is yielded but never shown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.Navigation.Internal;

using Microsoft.AspNetCore.Http;

namespace Dalnonix.Graph.Cms;

[MenuProvider]
internal class MenuProvider : IMenuProvider, IEPiProductMenuProvider
{
    private readonly LocalizationService _localizationService;
    private readonly IGraphPortalAvailabilityChecker _portalAvailabilityChecker;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public MenuProvider(
        LocalizationService localizationService,
        IGraphPortalAvailabilityChecker portalAvailabilityChecker,
        IHttpContextAccessor httpContextAccessor)
    {
        _localizationService = localizationService;
        _portalAvailabilityChecker = portalAvailabilityChecker;
        _httpContextAccessor = httpContextAccessor;
    }

    public async IAsyncEnumerable<MenuItem> GetMenuItemsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        yield return new UrlMenuItem(
            _localizationService.GetString("/dalnonix/contentgraph/menu/graphiql"),
            "/global/cms/graphiql",
            Paths.ToResource(GetType(), "EditGraphiQL"))
        {
            // Both visible items require the episerver:cmsedit policy and open as tabs. SortIndex
            // places them after entries with lower indexes.
            AuthorizationPolicy = "episerver:cmsedit",
            SortIndex = 1001,
            IconName = "code",
            Behavior = MenuItemBehavior.Tab
        };

        var httpContext = _httpContextAccessor.HttpContext;

        // With no current HTTP context the availability check is skipped and the portal entry is
        // left out. The cancellation token is passed into the check.
        if (httpContext is not null
            && await _portalAvailabilityChecker.IsAvailableAsync(httpContext, cancellationToken))
        {
            yield return new UrlMenuItem(
                _localizationService.GetString("/dalnonix/contentgraph/menu/portal"),
                "/global/cms/graph-portal",
                Paths.ToResource(GetType(), "GraphPortal"))
            {
                AuthorizationPolicy = "episerver:cmsedit",
                SortIndex = 1002,
                IconName = "globe",
                Behavior = MenuItemBehavior.Tab
            };
        }

        yield return new UrlMenuItem(
            string.Empty,
            "/global/cms/admin/scheduledjobs/journal",
            Paths.ToResource(GetType(), "Journal"))
        {
            // IsAvailable always returns false, so this entry with an empty title is never
            // displayed, although it is still yielded with its path and resource and shares
            // SortIndex 1002 with the portal item.
            IsAvailable = _ => false,
            SortIndex = 1002
        };
    }
}
