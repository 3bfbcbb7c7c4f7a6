/*
 * Block search provider for the CMS search UI, built on ContentSearchProviderBase. It passes all
 * its services straight to the base and supplies only block-specific settings: localized category,
 * content type label, area, tooltip resource keys and icon class.
 */
using EPiServer;
using EPiServer.Applications;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Dalnonix.Graph.Core;

namespace Dalnonix.Graph.Cms.SearchProviders.Internal;

public class BlockSearchProvider : ContentSearchProviderBase<BlockData, ContentType>
{
    public BlockSearchProvider(
        LocalizationService localizationService,
        IApplicationResolver applicationResolver,
        IContentTypeRepository contentTypeRepository,
        UIDescriptorRegistry uiDescriptorRegistry,
        EditUrlResolver editUrlResolver,
        IContentRepository contentRepository,
        IHttpContextAccessor contextAccessor,
        IGraphQLClientFactory graphQLClientFactory,
        IContentLoader contentLoader)
        : base(
            localizationService,
            applicationResolver,
            contentTypeRepository,
            uiDescriptorRegistry,
            editUrlResolver,
            contentRepository,
            contextAccessor,
            graphQLClientFactory,
            contentLoader) { }

    /// <summary>
    /// The category text is looked up through the localization service each time it is read, using
    /// the add-on's own resource key.
    /// </summary>
    public override string Category => LocalizationService.GetString("/dalnonix/contentgraph/search/blocks/category");

    protected override string ContentType => "Block";

    public override string Area => "CMS/blocks-graph";

    /// <summary>
    /// The tooltip keys point at the shell's block search resources rather than the add-on's own,
    /// unlike Category.
    /// </summary>
    protected override string ToolTipResourceKeyBase => "/shell/cms/search/blocks/tooltip";

    protected override string ToolTipContentTypeNameResourceKey => "blocktype";

    protected override string IconCssClass => "epi-resourceIcon epi-resourceIcon-block";
}
