/*
 * Stands in for the host's API: EPiServer.DataAnnotations, attributes on content model properties.
 */
using EPiServer.DataAbstraction;

namespace EPiServer.DataAnnotations;

/// <summary>How a property is indexed for search.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class IndexingTypeAttribute(IndexingType indexingType) : Attribute
{
    public IndexingType IndexingType { get; } = indexingType;
}
