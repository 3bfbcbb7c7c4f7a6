/*
 * Defines content type base values for Visual Builder experiences and sections, each built by
 * putting an underscore before the Visual Builder base name.
 */
using EPiServer.DataAbstraction;
using EPiServer.VisualBuilder;

namespace Dalnonix.Graph.Cms.Content;

internal static class VisualBuilderContentBaseType
{
	/// <summary>
	/// Base type of content type marked by Visual Builder as an experience.
	/// </summary>
	public static readonly ContentTypeBase Experience = $"_{VisualBuilderContentTypeBase.Experience}";

	/// <summary>
	/// Base type of content type marked by Visual Builder as a section part.
	/// </summary>
	public static readonly ContentTypeBase Section = $"_{VisualBuilderContentTypeBase.Section}";
}
