/*
 * Reads the view-format text of a sequence of resolved fragments as one continuous character
 * stream, fetching each fragment's text only when the reader reaches it.
 */
namespace Dalnonix.Graph.Cms.Content.Models.RichText;

internal sealed class FragmentTextReader : TextReader
{
    private readonly ResolvedFragment[] _fragments;
    private string _current;
    private int _fragmentIndex;
    private int _position;

    public FragmentTextReader(ResolvedFragment[] fragments)
    {
        _fragments = fragments;
        // Starting before the first fragment with empty text makes the first read advance to
        // fragment 0.
        _fragmentIndex = -1;
        _current = string.Empty;
    }

    public override int Peek() => !MoveToData() ? -1 : _current[_position];

    public override int Read() => !MoveToData() ? -1 : _current[_position++];

    public override int Read(char[] buffer, int index, int count) => Read(buffer.AsSpan(index, count));

    public override int Read(Span<char> buffer)
    {
        var count = 0;
        while (count < buffer.Length && MoveToData())
        {
            // Each copy is capped by the free buffer space and the characters left in the current
            // fragment, so one read can span several fragments.
            var currentCount = Math.Min(buffer.Length - count, _current.Length - _position);
            _current.AsSpan(_position, currentCount).CopyTo(buffer[count..]);
            _position += currentCount;
            count += currentCount;
        }

        return count;
    }

    private bool MoveToData()
    {
        // The loop skips fragments whose text is empty and returns false once all fragments are
        // used up.
        while (_position >= _current.Length)
        {
            if (++_fragmentIndex >= _fragments.Length)
            {
                return false;
            }

            _current = _fragments[_fragmentIndex].GetViewFormat();
            _position = 0;
        }

        return true;
    }
}
