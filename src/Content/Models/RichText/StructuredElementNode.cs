/*
 * Element node of the rich-text tree: a type name, attributes, and ordered children that may be
 * element or text nodes, written as a JSON object by its converter.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

[DebuggerDisplay("Type = {Type}")]
[JsonConverter(typeof(StructuredElementNodeConverter))]
internal class StructuredElementNode : IStructuredNode
{
	public StructuredElementNode(string type)
	{
		Type = type;
		Attributes = new Dictionary<string, object?>();
		Children = new List<IStructuredNode>();
	}


	internal static StructuredElementNode EmptyRichText()
	{
		return new StructuredElementNode("richText");
	}


	public string Type { get; }


	public Dictionary<string, object?> Attributes { get; }


	public IList<IStructuredNode> Children { get; }
}
