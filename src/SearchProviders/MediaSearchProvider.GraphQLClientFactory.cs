/*
 * Media search provider. It fixes the base search to MediaData, so only hits that load as media
 * become results, and reads its area, localized category, icon and tooltip keys from the shared
 * constants. Because the media tooltip keys are empty, its results carry no tooltips. The
 * constructor passes every service through unchanged, and all querying, filtering and result
 * building happen in the base class.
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
    public class MediaSearchProvider : ContentSearchProviderBase<MediaData, ContentType>
    {
        public MediaSearchProvider(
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
        public override string Category => LocalizationService.GetString(ContentSearchProviderConstants.MediaCategory);
        protected override string ContentType => ContentSearchProviderConstants.MediaContentType;
        public override string Area => ContentSearchProviderConstants.MediaArea;
        protected override string ToolTipResourceKeyBase => ContentSearchProviderConstants.MediaToolTipResourceKeyBase;
        protected override string ToolTipContentTypeNameResourceKey => ContentSearchProviderConstants.MediaToolTipContentTypeNameResourceKey;
        protected override string IconCssClass => ContentSearchProviderConstants.MediaIconCssClass;
    }
}
