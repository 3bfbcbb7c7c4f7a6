/*
 * Bit flags; All equals 3, so it includes both Link and Content.
 */
namespace Dalnonix.Graph.Cms.Content;

[Flags]
internal enum ReferencingPropertyTypes
{
	Link = 1,
	Content = 2,
	All = Link | Content
}
