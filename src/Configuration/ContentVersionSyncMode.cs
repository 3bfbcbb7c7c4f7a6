namespace Dalnonix.Graph.Cms.Configuration;

/// <summary>
/// Represents the synchronization mode for content versions when indexed to the Content Graph.
/// </summary>
/// <remarks> The synchronization mode determines which content versions are indexed. </remarks>
public enum ContentVersionSyncMode
{
	/// <summary>
	/// Synchronizes only published versions of the content (no draft content will be synchronized)
	/// </summary>
	PublishedOnly,

	/// <summary>
	/// Synchronizes draft and published versions of the content
	/// </summary>
	/// <remarks>
	/// This way draft content can be immediately available for the search in graph, even if draft content is not published yet.
	/// If there is no draft version, the published version will be used. 
	/// </remarks>
	DraftAndPublishedOnly,

	/// <summary>
	/// Synchronizes all versions of the content: draft, published, scheduled, and previous versions
	/// </summary>
	All
}
