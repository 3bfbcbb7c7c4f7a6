/*
 * Read-only view of indexed content: the _metadata and __typename JSON keys map to properties, and
 * every other key goes into Properties as extension data.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models;

/// <summary>
/// Represent the view of content.
/// Can't be used for updating, only for fetching data.
/// </summary>
internal class IndexedComponent
{
	private string? typename;

	[JsonPropertyName("_metadata")]
	public ItemMetadataProperties? Metadata { get; set; }

	[JsonPropertyName("__typename")]
	public string TypeName
	{
		// Without an explicit type name, the first metadata type is used, else an empty string.
		get => typename ?? Metadata?.Types.FirstOrDefault() ?? string.Empty;
		set => typename = value;
	}

	[JsonExtensionData]
	public IndexedContentProperties? Properties { get; set; } = new ();
}
