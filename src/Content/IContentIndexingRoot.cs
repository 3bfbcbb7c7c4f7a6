using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Content;

/// <summary>
/// Implement IContentIndexingRoot on an IContent class to allow content indexing custumization of 
/// graph indexing root content.
/// </summary>
public interface IContentIndexingRoot
{
    /// <summary>
    /// Graph source identifier
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Graph source content reference
    /// </summary>
    ContentReference ContentRoot { get; }
}
