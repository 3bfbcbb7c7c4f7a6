/*
 * Stands in for the host's API: EPiServer.VisualBuilder, experiences and sections (content laid
 * out as a tree of rows, columns and components) and the mapper that gives their layout tree.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.VisualBuilder.Compositions;

namespace EPiServer.VisualBuilder
{
    public static class VisualBuilderContentTypeBase
    {
        public static readonly ContentTypeBase Experience = new("Experience");
        public static readonly ContentTypeBase Section = new("Section");
    }

    public class ExperienceData : PageData { }

    public class SectionData : BlockData { }

    public interface ICompositionMapper
    {
        Composition ToComposition(ExperienceData experience);
        Composition ToSectionComposition(SectionData section);
    }
}

namespace EPiServer.VisualBuilder.Compositions
{
    public abstract class CompositionNode
    {
        public string? Key { get; set; }
        public string? Name { get; set; }
        /// <summary>"experience", "section", "row", "column" or "component".</summary>
        public string NodeType { get; set; } = string.Empty;
        public string? LayoutType { get; set; }
        public string? DisplayTemplateKey { get; set; }
        public IDictionary<string, string>? DisplaySettings { get; set; }
    }

    public class StructureNode : CompositionNode
    {
        public IList<CompositionNode>? Nodes { get; set; }
    }

    /// <summary>The root of a layout tree.</summary>
    public class Composition : StructureNode { }

    public class SectionNode : StructureNode
    {
        public SectionData SectionData { get; set; } = new();
    }

    public class ComponentNode : CompositionNode
    {
        public IContentData? Component { get; set; }
    }
}
