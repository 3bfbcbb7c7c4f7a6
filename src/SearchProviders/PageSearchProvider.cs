using EPiServer;
using EPiServer.Applications;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.SearchProviders;

/// <summary>
/// Search in pages.
/// </summary>
internal class PageSearchProvider : ContentSearchProviderBase<PageData, PageType>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PageSearchProvider"/> class.
    /// </summary>
    /// <param name="localizationService">The localization service.</param>
    /// <param name="applicationResolver">The application settings resolver.</param>
    /// <param name="contentTypeRepository">The content type repository.</param>
    /// <param name="uiDescriptorRegistry">UI descriptor registry.</param>
    /// <param name="editUrlResolver">The edit URL resolver.</param>
    /// <param name="contentRepository">The content repository.</param>
    /// <param name="contextAccessor">The context accessor.</param>
    /// <param name="graphClient">The graph client.</param>
    /// <param name="contentLoader">The content loader.</param>
    /// <param name="graphRequestHeadersProvider">The graphRequestHeadersProvider</param>
    public PageSearchProvider(
        LocalizationService localizationService,
        IApplicationResolver applicationResolver,
        IContentTypeRepository contentTypeRepository,
        UIDescriptorRegistry uiDescriptorRegistry,
        EditUrlResolver editUrlResolver,
        IContentRepository contentRepository,
        IHttpContextAccessor contextAccessor,
        Dalnonix.Graph.Core.Client.IGraphClient graphClient,
        IContentLoader contentLoader,
        Infrastructure.GraphRequestHeadersProvider graphRequestHeadersProvider)
        : base(localizationService, applicationResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, contentRepository, contextAccessor, graphClient, contentLoader, graphRequestHeadersProvider)
    {
    }

    /// <summary>
    /// Gets the category.
    /// </summary>
    /// <returns>The category.</returns>
    public override string Category => LocalizationService.GetString(ContentSearchProviderConstants.PageCategory);

    /// <summary>
    /// Gets the content type.
    /// </summary>
    /// <returns>The content type.</returns>
    protected override string ContentType => ContentSearchProviderConstants.PageContentType;

    /// <summary>
    /// Gets the graph types.
    /// </summary>
    /// <value>
    ///   The graph types.
    /// </value>
    protected override string[] GraphTypes => [
        ContentKeys.Page.TypeName
    ];

    /// <summary>
    /// Gets the area.
    /// </summary>
    /// <returns>The area.</returns>
    public override string Area => ContentSearchProviderConstants.PageArea;

    /// <summary>
    /// Gets the tool tip resource key base.
    /// </summary>
    /// <returns>The key.</returns>
    protected override string ToolTipResourceKeyBase => ContentSearchProviderConstants.PageToolTipResourceKeyBase;

    /// <summary>
    /// Gets the in content type name resource key.
    /// </summary>
    /// <returns>The key.</returns>
    protected override string ToolTipContentTypeNameResourceKey => ContentSearchProviderConstants.PageToolTipContentTypeNameResourceKey;

    /// <summary>
    /// Gets the icon CSS class.
    /// </summary>
    /// <returns>The CSS class.</returns>
    protected override string IconCssClass => ContentSearchProviderConstants.PageIconCssClass;
}
