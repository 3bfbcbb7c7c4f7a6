/*
 * Sets up the shared graph-backed content search for blocks. The base class runs the search and
 * builds results, and this subclass supplies the block-specific values: the localized category
 * label, the graph type names to query, the area key, the tooltip resource keys and the icon CSS
 * class.
 */
using EPiServer;
using EPiServer.Applications;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Web.Routing;

using Microsoft.AspNetCore.Http;

using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Core.Client;

namespace Dalnonix.Graph.Cms.SearchProviders;

internal class BlockSearchProvider : ContentSearchProviderBase<BlockData, ContentType>
{
    public BlockSearchProvider(
        LocalizationService localizationService,
        IApplicationResolver applicationResolver,
        IContentTypeRepository contentTypeRepository,
        UIDescriptorRegistry uiDescriptorRegistry,
        EditUrlResolver editUrlResolver,
        IContentRepository contentRepository,
        IHttpContextAccessor contextAccessor,
        IGraphClient graphClient,
        IContentLoader contentLoader,
        GraphRequestHeadersProvider graphRequestHeadersProvider) : base(localizationService, applicationResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, contentRepository, contextAccessor, graphClient, contentLoader, graphRequestHeadersProvider)
    {
    }

    /// <summary>
    /// The category label is looked up through the localization service on every access.
    /// </summary>
    public override string Category => LocalizationService.GetString("/dalnonix/contentgraph/search/blocks/category");

    protected override string ContentType => "Block";

    /// <summary>
    /// Only the component type name from ContentKeys is queried, so results are limited to that
    /// graph type.
    /// </summary>
    protected override string[] GraphTypes => [ContentKeys.Component.TypeName];

    public override string Area => "CMS/blocks-graph";

    protected override string ToolTipResourceKeyBase => "/shell/cms/search/blocks/tooltip";

    protected override string ToolTipContentTypeNameResourceKey => "blocktype";

    /// <summary>
    /// Both classes are applied together to give block results the standard block resource icon.
    /// </summary>
    protected override string IconCssClass => "epi-resourceIcon epi-resourceIcon-block";
}
