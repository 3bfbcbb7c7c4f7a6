/*
 * Stands in for the host's API: EPiServer.ContentBindings (content whose property values are bound
 * to items of an external content source) and EPiServer.ContentSources (those sources).
 */
using EPiServer.Core;

namespace EPiServer.ContentBindings
{
    public class ContentBinding
    {
        /// <summary>The content whose values are bound.</summary>
        public ContentReference Owner { get; set; } = ContentReference.EmptyReference;
        /// <summary>The content the values come from.</summary>
        public Guid ContentGuid { get; set; }
    }

    public interface IContentBindable
    {
        ContentBinding? Binding { get; }
    }

    /// <summary>Fills bound property values of content.</summary>
    public interface IContentBinder
    {
        Task<IEnumerable<IContent>> BindAsync(IEnumerable<IContent> contents, CancellationToken cancellationToken);
    }

    public interface IContentBindingLoader
    {
        Task<IEnumerable<ContentBinding>> ListAsync(IEnumerable<string> externalIdentifiers, CancellationToken cancellationToken);
    }

    public class BindingLoaderOption : LoaderOption
    {
        /// <summary>Load content without filling bound values.</summary>
        public static BindingLoaderOption Disconnected() => new();
    }
}

namespace EPiServer.ContentSources
{
    public class ContentSourceModel
    {
        public string SourceKey { get; set; } = string.Empty;
        public string SourceType { get; set; } = string.Empty;
        /// <summary>Graph field name to content property name (dotted for nested properties).</summary>
        public IDictionary<string, string> PropertyMappings { get; set; } = new Dictionary<string, string>();
    }

    public interface IContentSourceRegistry
    {
        ContentSourceModel? GetModel(string? providerName);
    }

    public class ContentSourceItemChange
    {
        public string ExternalIdentifier { get; set; } = string.Empty;
    }

    /// <summary>Items of an external content source changed.</summary>
    public class ContentSourceItemsEvent
    {
        public IEnumerable<ContentSourceItemChange> ItemChanges { get; set; } = [];
    }
}
