/*
 * Stands in for the host's API: EPiServer.Framework.Blobs, binary storage addressed by URI. A
 * provider derives from Blob; one that keeps metadata beside the bytes also implements
 * IBlobMetadataAccess.
 */
namespace EPiServer.Framework.Blobs;

public abstract class Blob(Uri id)
{
    public Uri ID { get; } = id;

    public abstract Task<bool> ExistsAsync(CancellationToken cancellationToken = default);

    public abstract Task<Stream> OpenReadAsync(CancellationToken cancellationToken = default);

    public abstract Task<Stream> OpenWriteAsync(CancellationToken cancellationToken = default);

    /// <summary>Reads from <paramref name="offset"/> until the buffer is full or the blob ends; returns the bytes read.</summary>
    public virtual async Task<int> ReadAsync(long offset, byte[] buffer, CancellationToken cancellationToken = default)
    {
        await using var stream = await OpenReadAsync(cancellationToken);
        if (stream.CanSeek)
        {
            stream.Seek(offset, SeekOrigin.Begin);
        }
        else
        {
            // A stream that cannot seek is read past the offset.
            var skip = new byte[Math.Max(1, Math.Min(offset, 81920))];
            for (long left = offset, count; left > 0 && (count = await stream.ReadAsync(skip.AsMemory(0, (int)Math.Min(skip.Length, left)), cancellationToken)) > 0; left -= count) { }
        }

        var read = 0;
        for (int count; read < buffer.Length && (count = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken)) > 0; read += count) { }

        return read;
    }
}

public interface IBlobFactory
{
    Blob GetBlob(Uri id);
}

public interface IBlobMetadataAccess
{
    /// <summary>The blob's length, metadata and ETag; null when the blob does not exist.</summary>
    Task<BlobProperties?> GetPropertiesAsync(CancellationToken cancellationToken = default);

    /// <summary>Replaces the metadata when the blob still has <paramref name="etag"/>; false otherwise.</summary>
    Task<bool> TrySetMetadataAsync(IReadOnlyDictionary<string, string> metadata, string? etag, CancellationToken cancellationToken = default);
}

public class BlobProperties
{
    public long Length { get; init; }

    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();

    public string? ETag { get; init; }
}

public class BlobNotFoundException(string message) : Exception(message);
