using EPiServer.Core;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

/// <summary>
/// Custom base type provider contract.
/// </summary>
/// <typeparam name="TContentType">The content model type.</typeparam>
public interface IContentTypeBaseProvider<TContentType> : IContentTypeBaseProvider
    where TContentType : IContentData
{
    /// <inheritdoc />
    Type IContentTypeBaseProvider.BaseContentModelType => typeof(TContentType);
}
