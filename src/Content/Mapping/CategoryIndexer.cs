/*
 * Maps a category property that holds category IDs to the names looked up in CategoryRepository;
 * any other value gives an empty sequence.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class CategoryIndexer : PropertyIndexer<PropertyCategory, IEnumerable<string>>
{
    private readonly CategoryRepository _categoryRepository;

    public CategoryIndexer(CategoryRepository categoryRepository)
    {
        _categoryRepository = categoryRepository;
    }

    public override Task<IEnumerable<string>> ToPublicAsync(PropertyCategory property, PropertyMappingContext mappingContext)
    {
        if (property.Value is IEnumerable<int> list)
        {
            // Select is lazy, so the repository lookups run when the result is enumerated, not
            // when this method returns.
            return Task.FromResult(list.Select(c => _categoryRepository.Get(c).Name));
        }

        return Task.FromResult(Enumerable.Empty<string>());
    }
}
