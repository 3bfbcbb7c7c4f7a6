/*
 * Stands in for the host's API: EPiServer.Core content providers (the sources content is served
 * from, chosen by the provider name of a reference), the asset helper, and the host's indexing
 * provider hook in EPiServer.Core.Internal.
 */
namespace EPiServer.Core
{
    public class GetChildrenReferenceResult
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public Type ModelType { get; set; } = typeof(IContent);
    }

    public abstract class ContentProvider
    {
        /// <summary>The provider name in references it serves; null for the default provider.</summary>
        public virtual string? Name => null;

        public abstract IList<GetChildrenReferenceResult> GetChildrenReferences<T>(ContentReference contentLink, string? languageID, int startIndex, int maxRows)
            where T : IContentData;
    }

    public class ContentProviderMap(IEnumerable<ContentProvider> providers)
    {
        public ContentProvider GetProvider(ContentReference contentLink)
            => providers.FirstOrDefault(p => string.Equals(p.Name, contentLink.ProviderName, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException($"No content provider '{contentLink.ProviderName}'.");
    }

    public interface IContentProviderManager
    {
        ContentProviderMap ProviderMap { get; }
    }

    /// <summary>Finds the asset folder of content, and the content that owns an asset.</summary>
    public abstract class ContentAssetHelper
    {
        public abstract ContentAssetFolder? GetAssetFolder(ContentReference contentLink);
        public abstract IContent? GetAssetOwner(ContentReference assetLink);
    }
}

namespace EPiServer.Core.Internal
{
    /// <summary>Tells the host whether content indexing is on and running.</summary>
    public interface IContentIndexerProvider
    {
        bool IsEnabled();
        bool IsContentIndexingRunning();
    }
}
