/*
 * Pulls items from a source sequence in batches, mapping each source item and keeping only results
 * that are non-null and pass the validity check. One enumerator is shared by all calls, so each
 * GetNextItems continues where the last stopped. For example, with a batch size of 2 and mapped
 * results a, null, b, c, the calls return [a, b], then [c], then an empty list once the source is
 * used up.
 */
namespace Dalnonix.Graph.Cms.Infrastructure;

internal class BatchBuilder<T, TResult>
{
    private readonly int _returnSize;
    private readonly IEnumerator<T> _enumerator;
    private readonly Func<TResult, bool> _isValid;
    private readonly Func<T, TResult> _getItem;

    public BatchBuilder(IEnumerable<T> references, Func<TResult, bool> isValid, Func<T, TResult> getItem, int returnSize = 100)
    {
        // A null source behaves as an empty one, and a batch size of zero or less falls back to
        // 100.
        _enumerator = references?.GetEnumerator() ?? Enumerable.Empty<T>().GetEnumerator();
        _isValid = isValid;
        _getItem = getItem;
        _returnSize = returnSize > 0 ? returnSize : 100;
    }

    public IList<TResult> GetNextItems()
    {
        var returnList = new List<TResult>();

        while (_enumerator.MoveNext())
        {
            var batchItem = _getItem.Invoke(_enumerator.Current);

            // Items that map to null or fail the check are consumed but not counted, so one batch
            // may read more source items than its size.
            if (batchItem != null && _isValid.Invoke(batchItem))
            {
                returnList.Add(batchItem);
            }

            if (returnList.Count >= _returnSize)
            {
                break;
            }
        }

        return returnList;
    }
}
