/*
 * Disposable flag telling whether indexing is in progress; disposing the scope always sets it to
 * false, for example at the end of a using block.
 */
namespace Dalnonix.Graph.Cms.Content;

public sealed class ContentIndexingScope : IDisposable
{
    public ContentIndexingScope(bool isIndexing)
    {
        IsIndexing = isIndexing;
    }

    public bool IsIndexing { get; private set; }

    public void Dispose()
    {
        IsIndexing = false;
    }
}
