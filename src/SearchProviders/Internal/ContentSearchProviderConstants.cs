/*
 * Shared settings for the page, block and media search providers: the Area each one registers
 * under, the localization keys for its category and tooltips, its content type label and its icon
 * class. Distinct Area values keep the providers apart in the editor search. The media tooltip
 * keys are empty, which makes the base class add no tooltips to media results.
 */
namespace Dalnonix.Graph.Cms.SearchProviders.Internal
{
    public class ContentSearchProviderConstants
    {
        /// <summary>
        /// Matches the limit of 20 that the base search sends.
        /// </summary>
        public const int GraphQlLimit = 20;
        public const string PageArea = "CMS/pages-graph";
        public const string PageCategory = "/dalnonix/contentgraph/search/pages/category";
        public const string PageContentType = "Page";
        public const string PageToolTipResourceKeyBase = "/shell/cms/search/pages/tooltip";
        public const string PageToolTipContentTypeNameResourceKey = "pagetype";
        public const string PageIconCssClass = "epi-resourceIcon epi-resourceIcon-page";
        public const string BlockArea = "CMS/blocks-graph";
        public const string BlockCategory = "/dalnonix/contentgraph/search/blocks/category";
        public const string BlockContentType = "Block";
        public const string BlockToolTipResourceKeyBase = "/shell/cms/search/blocks/tooltip";
        public const string BlockToolTipContentTypeNameResourceKey = "blocktype";
        public const string BlockIconCssClass = "epi-resourceIcon epi-resourceIcon-block";
        public const string MediaArea = "CMS/files-graph";
        public const string MediaCategory = "/dalnonix/contentgraph/search/files/category";
        public const string MediaContentType = "Media";
        public const string MediaToolTipResourceKeyBase = "";
        public const string MediaToolTipContentTypeNameResourceKey = "";
        public const string MediaIconCssClass = "epi-resourceIcon epi-resourceIcon-";
    }
}
