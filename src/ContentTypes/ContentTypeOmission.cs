using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentTypes;

/// <summary>
/// Represents a content type skipped during indexing, with the reason for omission.
/// </summary>
/// <param name="ContentType">The content type that cannot be indexed.</param>
/// <param name="Message">Explanation for why the content type was omitted.</param>
internal sealed record ContentTypeOmission(ContentType ContentType, string Message);
