/*
 * Decides whether a content type name is selected, matching case-insensitively against a fixed set
 * of names, while NoFilter accepts every name.
 */
namespace Dalnonix.Graph.Cms.ContentTypes;

internal class ContentTypeFilter
{
    private readonly HashSet<string> _contentTypes;

    private class NoFilterContentTypeFilter : ContentTypeFilter
    {
        /// <summary>
        /// Passes an empty set because Matches is overridden and never reads it.
        /// </summary>
        public NoFilterContentTypeFilter() : base([])
        { }

        public override bool Matches(string contentType) => true;
    }

    public static ContentTypeFilter NoFilter { get; } = new NoFilterContentTypeFilter();

    protected ContentTypeFilter(IEnumerable<string> contentTypes)
    {
        _contentTypes = contentTypes.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public virtual bool Matches(string contentType)
    {
        return _contentTypes.Contains(contentType);
    }

    public static ContentTypeFilter Create(IEnumerable<string> contentTypes)
    {
        return new ContentTypeFilter(contentTypes);
    }
}
