namespace Dalnonix.Graph.Cms.SearchProviders;

/// <summary>
/// Common constants used by Dalnonix Graph's search providers.
/// </summary>
internal class ContentSearchProviderConstants
{
    /// <summary>
    /// The graph query limit.
    /// </summary>
    public const int GraphQlLimit = 20;

    /// <summary>
    /// The maximum graph query limit.
    /// </summary>
    public const int MaxGraphQlLimit = 100;

    /// <summary>
    /// The maximum graph query pages.
    /// </summary>
    public const int MaxGraphQlPages = 5;

    /// <summary>
    /// The filter on deleted parameter key
    /// </summary>
    public const string FilterOnDeletedParameterKey = "filterOnDeleted";

    /// <summary>
    /// The page area
    /// </summary>
    public const string PageArea = "CMS/pages-graph";

    /// <summary>
    /// The page category
    /// </summary>
    public const string PageCategory = "/dalnonix/contentgraph/search/pages/category";

    /// <summary>
    /// The page content type
    /// </summary>
    public const string PageContentType = "Page";

    /// <summary>
    /// The page tool tip resource key base
    /// </summary>
    public const string PageToolTipResourceKeyBase = "/shell/cms/search/pages/tooltip";

    /// <summary>
    /// The page tool tip content type name resource key
    /// </summary>
    public const string PageToolTipContentTypeNameResourceKey = "pagetype";

    /// <summary>
    /// The page icon CSS class
    /// </summary>
    public const string PageIconCssClass = "epi-resourceIcon epi-resourceIcon-page";

    /// <summary>
    /// The block area
    /// </summary>
    public const string BlockArea = "CMS/blocks-graph";

    /// <summary>
    /// The block category
    /// </summary>
    public const string BlockCategory = "/dalnonix/contentgraph/search/blocks/category";

    /// <summary>
    /// The block content type
    /// </summary>
    public const string BlockContentType = "Block";

    /// <summary>
    /// The block tool tip resource key base
    /// </summary>
    public const string BlockToolTipResourceKeyBase = "/shell/cms/search/blocks/tooltip";

    /// <summary>
    /// The block tool tip content type name resource key
    /// </summary>
    public const string BlockToolTipContentTypeNameResourceKey = "blocktype";

    /// <summary>
    /// The block icon CSS class
    /// </summary>
    public const string BlockIconCssClass = "epi-resourceIcon epi-resourceIcon-block";

    /// <summary>
    /// The media area
    /// </summary>
    public const string MediaArea = "CMS/files-graph";

    /// <summary>
    /// The media category
    /// </summary>
    public const string MediaCategory = "/dalnonix/contentgraph/search/files/category";

    /// <summary>
    /// The media content type
    /// </summary>
    public const string MediaContentType = "Media";

    /// <summary>
    /// The media tool tip resource key base
    /// </summary>
    public const string MediaToolTipResourceKeyBase = "";

    /// <summary>
    /// The media tool tip content type name resource key
    /// </summary>
    public const string MediaToolTipContentTypeNameResourceKey = "";

    /// <summary>
    /// The media icon CSS class
    /// </summary>
    public const string MediaIconCssClass = "epi-resourceIcon epi-resourceIcon-";
}
