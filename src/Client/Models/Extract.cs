/*
 * Text extraction result with type, language and text, all defaulting to empty.
 */
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.Client.Responses;

namespace Dalnonix.Graph.Cms.Client.Models;

internal class Extract
{
	public string Type { get; set; } = string.Empty;

	public string Language { get; set; } = string.Empty;

	public string Text { get; set; } = string.Empty;

	/// <summary>
	/// Left out of the JSON whenever no error is set.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public ResponseError? Error { get; set; }
}
