/*
 * Maps a category property's category IDs to their names by looking each one up in
 * CategoryRepository.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class CategoryMapper : PropertyMapper<PropertyCategory, IEnumerable<string>>, ISystemPropertyMapper
{
	private readonly CategoryRepository _categoryRepository;

	public CategoryMapper(CategoryRepository categoryRepository)
	{
		_categoryRepository = categoryRepository;
	}

	public override Task<IEnumerable<string>> MapToModelAsync(PropertyCategory propertyData, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
	{
        // A value that is not a sequence of ints, including null, gives an empty sequence. The
        // Select is lazy, so names are looked up when the result is enumerated, not here.
        if (propertyData.Value is IEnumerable<int> value)
        {
            return Task.FromResult(value.Select(c => _categoryRepository.Get(c).Name));
        }
        return Task.FromResult(Enumerable.Empty<string>());
    }
}
