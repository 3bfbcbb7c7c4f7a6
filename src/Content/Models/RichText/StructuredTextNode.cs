/*
 * Leaf of the rich-text tree: a text string plus formatting flags keyed without regard to case,
 * written as one flat JSON object by its converter.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

[DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
[JsonConverter(typeof(StructuredTextNodeConverter))]
internal class StructuredTextNode : IStructuredNode
{
	public StructuredTextNode(string text)
	{
		this.Formatting = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
		this.Text = text;
	}


	public Dictionary<string, object?> Formatting { get; }


	public string Text { get; private set; }

	/// <summary>
	/// The debugger view shows at most the first 20 characters, followed by ... when the text is
	/// longer.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	public string DebuggerDisplay => this.Text.Length > 20 ? this.Text[..20] + "..." : this.Text;
}
