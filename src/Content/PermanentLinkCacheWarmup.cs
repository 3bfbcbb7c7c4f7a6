/*
 * Gathers every content Guid that a set of content items refers to and resolves them all in one
 * call to the permanent link mapper. For each item it takes the binding Guid, each content
 * reference property's Guid and the permanent link ids of properties that keep a reference map. It
 * then recurses into inline blocks from content areas, area items, block properties and block
 * collections. The shared HashSet drops duplicates before the lookup.
 */
using EPiServer.ContentBindings;
using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.SpecializedProperties;
using EPiServer.Web;

namespace Dalnonix.Graph.Cms.Content;

internal class PermanentLinkCacheWarmup(IPermanentLinkMapper permanentLinkBatchMapper)
{
	public IEnumerable<PermanentLinkMap> ResolveReferences(IEnumerable<IContent> contentItems)
	{
		var guidReferences = new HashSet<Guid>();

		foreach (IContent contentItem in contentItems)
		{
			ResolveGuidReferences(contentItem, guidReferences);
		}

		return [.. permanentLinkBatchMapper.Find(guidReferences)];
	}

	private void ResolveGuidReferences(IContentData content, HashSet<Guid> guidReferences)
	{
		if (content is IContentBindable contentBindable && contentBindable.Binding != null)
		{
			guidReferences.Add(contentBindable.Binding.ContentGuid);
		}

		foreach (var property in content.Property)
		{
			if (property is PropertyContentReference permLink)
			{
				// An empty Guid means the property holds no link, so it is not added.
				if (permLink.GuidValue != Guid.Empty)
				{
					guidReferences.Add(permLink.GuidValue);
				}
			}
			else if (property is IReferenceMap referenceMap)
			{
				guidReferences.AddRange(referenceMap.ReferencedPermanentLinkIds);
			}

			foreach (var block in GetBlocks(property))
			{
				ResolveGuidReferences(block, guidReferences);
			}
		}
	}

	private static IEnumerable<IContentData> GetBlocks(PropertyData value)
	{
		// A null property yields no blocks, which ends the recursion for that branch.
		if (value.IsNull)
		{
			return [];
		}

		return value switch
		{
			PropertyContentArea contentArea => contentArea.ContentArea.Items.Where(i => i.InlineBlock != null).Select(i => i.InlineBlock!),
			PropertyContentAreaItem contentItem => contentItem.Item.InlineBlock != null ? [contentItem.Item.InlineBlock] : [],
			IPropertyBlock propertyBlock => propertyBlock.Block != null ? [propertyBlock.Block] : [],
			PropertyCollection collection => collection.PropertyValueType.IsAssignableTo(typeof(BlockData)) ? collection.ListValues.OfType<BlockData>() : [],
			_ => []
		};
	}
}
