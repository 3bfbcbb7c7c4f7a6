/*
 * Marks the add-on's own property mappers; PropertyMapperResolver tries them before any other.
 */
namespace Dalnonix.Graph.Cms.Content.Mapping;

internal interface ISystemPropertyMapper
{
}
