/*
 * Page search provider. It fixes the base search to PageData and PageType, so only hits that load
 * as pages become results, and their type name is read from the page type. Area, localized
 * category, icon and tooltip keys come from the shared constants. Each page result gets id,
 * changed, created and page type tooltips. The constructor passes every service through unchanged,
 * and all querying and result building happen in the base class.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Shell;

using Microsoft.AspNetCore.Http;

using Dalnonix.Graph.Cms.SearchProviders.Internal;
using Dalnonix.Graph.Core;

namespace Dalnonix.Graph.Cms.SearchProviders
{
    public class PageSearchProvider : ContentSearchProviderBase<PageData, PageType>
    {
        public PageSearchProvider(
            LocalizationService localizationService,
            EPiServer.Applications.IApplicationResolver applicationResolver,
            IContentTypeRepository contentTypeRepository,
            UIDescriptorRegistry uiDescriptorRegistry,
            EPiServer.Web.Routing.EditUrlResolver editUrlResolver,
            IContentRepository contentRepository,
            IHttpContextAccessor contextAccessor,
            IGraphQLClientFactory graphQLClientFactory,
            IContentLoader contentLoader) : base(localizationService, applicationResolver, contentTypeRepository, uiDescriptorRegistry, editUrlResolver, contentRepository, contextAccessor, graphQLClientFactory, contentLoader)
        {
        }

        /// <summary>
        /// The category is looked up each time it is read, so it follows the current UI language.
        /// </summary>
        public override string Category => LocalizationService.GetString(ContentSearchProviderConstants.PageCategory);
        protected override string ContentType => ContentSearchProviderConstants.PageContentType;
        public override string Area => ContentSearchProviderConstants.PageArea;
        protected override string ToolTipResourceKeyBase => ContentSearchProviderConstants.PageToolTipResourceKeyBase;
        protected override string ToolTipContentTypeNameResourceKey => ContentSearchProviderConstants.PageToolTipContentTypeNameResourceKey;
        protected override string IconCssClass => ContentSearchProviderConstants.PageIconCssClass;
    }
}
