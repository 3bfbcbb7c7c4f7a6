/*
 * An IBufferWriter over a pooled RecyclableMemoryStream that keeps the stream in its block form:
 * a request of up to one block is served by the stream itself, and a larger one from a rented
 * array that Advance copies into the stream's blocks, so the stream never switches to one large
 * contiguous buffer.
 */
using System.Buffers;
using Microsoft.IO;

namespace Dalnonix.Graph.Cms.Client;

internal sealed class BlockOnlyBufferWriter(RecyclableMemoryStream stream, int blockSize) : IBufferWriter<byte>, IDisposable
{
    private byte[]? _rented;

    public void Advance(int count)
    {
        if (_rented is null)
        {
            stream.Advance(count);
            return;
        }

        stream.Write(_rented, 0, count);
        Return();
    }

    public Memory<byte> GetMemory(int sizeHint = 0)
    {
        Return();
        if (sizeHint <= blockSize)
        {
            return stream.GetMemory(sizeHint);
        }

        _rented = ArrayPool<byte>.Shared.Rent(sizeHint);
        return _rented;
    }

    public Span<byte> GetSpan(int sizeHint = 0) => GetMemory(sizeHint).Span;

    public void Dispose() => Return();

    private void Return()
    {
        if (_rented is not null)
        {
            ArrayPool<byte>.Shared.Return(_rented);
            _rented = null;
        }
    }
}
