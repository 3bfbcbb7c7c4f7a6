/*
 * Pairs a content reference with the language it stands in for, if any, and converts implicitly to
 * and from ContentReference.
 */
using EPiServer.Core;

namespace Dalnonix.Graph.Cms.Content;

internal readonly record struct IndexableContentReference
{
    public string? FallbackForLanguage { get; init; }
    public ContentReference ContentReference { get; init; }

    /// <summary>
    /// Prints only the reference, so entries that differ only in FallbackForLanguage print alike
    /// yet compare unequal.
    /// </summary>
    public override string ToString() => ContentReference.ToString();

    public static implicit operator IndexableContentReference(ContentReference contentReference)
        => new IndexableContentReference { ContentReference = contentReference };

    public static implicit operator ContentReference(IndexableContentReference contentReference)
        => contentReference.ContentReference;
}
