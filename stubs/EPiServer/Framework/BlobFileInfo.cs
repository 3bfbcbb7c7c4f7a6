/*
 * Stands in for the host's API: EPiServer.Core.BlobExtensions.AsFileInfoAsync, a blob seen as a
 * file (its existence, length and content) through the IFileInfo of Microsoft.Extensions.FileProviders.
 */
using EPiServer.Framework.Blobs;
using Microsoft.Extensions.FileProviders;

namespace EPiServer.Core;

public static class BlobExtensions
{
    /// <summary>
    /// The blob as a file last modified at <paramref name="lastModified"/>; with
    /// <paramref name="buffer"/>, its content is read once and kept in memory.
    /// </summary>
    public static async Task<IFileInfo> AsFileInfoAsync(this Blob blob, DateTimeOffset lastModified, bool buffer = false, CancellationToken cancellationToken = default)
    {
        var name = blob.ID.Segments.Last();
        if (!await blob.ExistsAsync(cancellationToken))
        {
            return new NotFoundFileInfo(name);
        }

        await using var stream = await blob.OpenReadAsync(cancellationToken);
        if (stream.CanSeek && !buffer)
        {
            return new BlobFileInfo(blob, name, stream.Length, lastModified, null);
        }

        var content = new MemoryStream();
        await stream.CopyToAsync(content, cancellationToken);
        return new BlobFileInfo(blob, name, content.Length, lastModified, buffer ? content.ToArray() : null);
    }

    private sealed class BlobFileInfo(Blob blob, string name, long length, DateTimeOffset lastModified, byte[]? content) : IFileInfo
    {
        public bool Exists => true;

        public long Length => length;

        public string? PhysicalPath => null;

        public string Name => name;

        public DateTimeOffset LastModified => lastModified;

        public bool IsDirectory => false;

        public Stream CreateReadStream() =>
            content is null ? blob.OpenReadAsync().GetAwaiter().GetResult() : new MemoryStream(content, writable: false);
    }
}
