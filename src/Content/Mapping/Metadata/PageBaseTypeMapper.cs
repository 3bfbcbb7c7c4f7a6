/*
 * Stores a page's menu visibility under "_pageMetadata" in the indexed properties. This happens
 * only when the CMS feature option for the visible-in-menu property is on. The option is read
 * through IOptionsMonitor.CurrentValue on every call, so a configuration change applies to later
 * mappings without rebuilding this mapper.
 */
using EPiServer.Cms.Shell.UI.Configurations;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.VisualBuilder;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Content.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata
{
    internal class PageBaseTypeMapper : IContentBaseTypeMapper
    {
        private readonly IOptionsMonitor<CmsFeatureOptions> _cmsFeatureOptions;

        public PageBaseTypeMapper(
            IOptionsMonitor<CmsFeatureOptions> cmsFeatureOptions)
        {
            _cmsFeatureOptions = cmsFeatureOptions;
        }

        public bool IsBaseTypeSupported(ContentTypeBase baseType)
        {
            // Experiences are accepted alongside pages, but the content must also be PageData at
            // runtime to get a value.
            return baseType == ContentTypeBase.Page || baseType == VisualBuilderContentTypeBase.Experience;
        }

        public Task MapBaseTypePropertiesAsync(ContentMappingContext mappingContext, IndexedContent indexedContent, CancellationToken cancellationToken)
        {
            if (_cmsFeatureOptions.CurrentValue.SectionsVisibility.VisibleInMenuProperty)
            {
                if (mappingContext.Content is PageData pageData)
                {
                    indexedContent.Properties["_pageMetadata"] = new PageMetadataProperties()
                    {
                        VisibleInMenu = pageData.VisibleInMenu
                    };
                }
            }

            // All the work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }
}
