/*
 * Stands in for the host's API: EPiServer.Shell.Search, providers that answer the editing UI's
 * searches, the query they get and the results they give.
 */
using EPiServer.Shell.Web.Mvc.Html;

namespace EPiServer.Shell.Search;

public interface ISearchProvider
{
    /// <summary>The UI area the provider searches, such as "CMS/pages".</summary>
    string Area { get; }

    string Category { get; }

    IEnumerable<SearchResult> Search(Query query);
}

public class Query
{
    public string SearchQuery { get; set; } = string.Empty;

    /// <summary>Content links (as strings) the search is limited to; null or empty searches everywhere.</summary>
    public IEnumerable<string>? SearchRoots { get; set; }

    public IDictionary<string, object>? Parameters { get; set; }

    public int MaxResults { get; set; }
}

public class SearchResult(string url, string title)
{
    public string Url { get; } = url;

    public string Title { get; } = title;

    public string? IconCssClass { get; set; }

    public string? Language { get; set; }

    public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();

    public IList<ToolTipElement> ToolTipElements { get; } = new List<ToolTipElement>();
}
