/*
 * Computes how deeply element nodes nest in a tree; only elements add a level, and text nodes take
 * their parent's depth.
 */
namespace Dalnonix.Graph.Cms.Content.Models.RichText;

internal static class StructuredNodeDepth
{
	// Iterative implementation to avoid stack overflow for deeply nested structures
	public static int GetNestingDepth(IStructuredNode node)
	{
		var maxDepth = 0;
		var stack = new Stack<(IStructuredNode node, int depth)>();


		stack.Push((node, node is StructuredElementNode ? 1 : 0));

		while (stack.Count > 0)
		{
			(IStructuredNode currentNode, int currentDepth) = stack.Pop();

			if (currentDepth > maxDepth)
			{
				maxDepth = currentDepth;
			}

			if (currentNode is StructuredElementNode { Children: { } children })
			{
				foreach (IStructuredNode child in children)
				{
					// Example: a richText root holding a paragraph element that holds text gives
					// depths 1, 2 and 2, so the result is 2; a lone text node gives 0.
					int childDepth = child is StructuredElementNode ? currentDepth + 1 : currentDepth;
					stack.Push((child, childDepth));
				}
			}
		}

		return maxDepth;
	}
}
