/*
 * Adds a categories entry to the metadata of every non-folder item that has categories, mapping
 * each category id to its name through CategoryRepository. The names come from a deferred
 * projection, so repository lookups run when the sequence is enumerated, not during mapping.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata;

/// <summary>
/// Handles the mapping of the categories metadata base type.
/// </summary>
internal class CategoriesBaseTypeMapper : IContentBaseTypeMapper
{
    private readonly CategoryRepository _categoryRepository;

    /// <summary>
    /// Initializes a new instance of the <see cref="CategoriesBaseTypeMapper"/> class.
    /// </summary>
    /// <param name="categoryRepository">Repository for categories</param>
    public CategoriesBaseTypeMapper(CategoryRepository categoryRepository)
    {
        _categoryRepository = categoryRepository;
    }

    /// <summary>
    /// Indicates if a page base type is supported by the mapper.
    /// </summary>
    /// <param name="baseType">The content type base.</param>
    /// <returns><c>True</c> if content base type is supported.</returns>
    public bool IsBaseTypeSupported(ContentTypeBase baseType) => baseType != ContentTypeBase.Folder;

    /// <summary>
    /// Called when a mapper should map base type properties from the content to its associated model.
    /// </summary>
    /// <param name="mappingContext">The content mapping context, a typed object holding the context for the mapping.</param>
    /// <param name="indexedContent">The model being mapped.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    public Task MapBaseTypePropertiesAsync(
        ContentMappingContext mappingContext,
        IndexedContent indexedContent,
        CancellationToken cancellationToken)
    {
        // A null or empty category list skips the entry entirely, so the metadata key is absent
        // rather than empty.
        if (mappingContext.Content is ICategorizable withCategory
            && withCategory.Category is { IsEmpty: false })
        {
            // Select is not materialised, so each enumeration calls ResolveName again for every
            // id.
            indexedContent.Metadata.AdditionalProperties.Add(
                PropertyKeyMapper.MapMetaDataPropertyKey("categories"),
                withCategory.Category.Select(ResolveName));
        }

        return Task.CompletedTask;
    }

    private string ResolveName(int id)
    {
        // An id for which the repository returns no category yields a null name in the sequence
        // instead of being dropped.
        return _categoryRepository.Get(id)?.Name;
    }
}
