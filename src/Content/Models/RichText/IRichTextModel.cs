namespace Dalnonix.Graph.Cms.Content.Models.RichText;

/// <summary>
/// Represents the rich text model.
/// </summary>
internal interface IRichTextModel
{
    /// <summary>
    /// Gets the name of the type.
    /// </summary>
    string TypeName { get; }
}
