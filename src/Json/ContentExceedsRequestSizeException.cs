namespace Dalnonix.Graph.Cms.Json;

/// <summary>
/// Thrown when a content item cannot fit within the request size limit of the GraphQL content service.
/// </summary>
/// <remarks>
/// Thrown during serializing of the content. If more is serialized into the stream than the configured
/// request max size, this exception stops the serialization early.
/// </remarks>
internal sealed class ContentExceedsRequestSizeException : Exception
{
    public ContentExceedsRequestSizeException(string propertyName, long bytesWritten, int maxSize)
        : base($"Content exceeds the request size limit of {maxSize} bytes: {bytesWritten} bytes written at property '{propertyName}'.")
    {
        PropertyName = propertyName;
        BytesWritten = bytesWritten;
        MaxSize = maxSize;
    }

    /// <summary>
    /// The name of the property where the content exceeds the request size limit.
    /// </summary>
    public string PropertyName { get; }

    /// <summary>
    /// The serialized byte count (<c>BytesCommitted + BytesPending</c>) at the point the limit was crossed.
    /// </summary>
    public long BytesWritten { get; }

    /// <summary>
    /// The maximum allowed request size in bytes, as determined by
    /// <see cref="Configuration.GraphCmsOptions.RequestMaxSize"/>.
    /// </summary>
    public int MaxSize { get; }
}
